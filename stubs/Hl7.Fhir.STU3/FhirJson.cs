// Stand-in for Hl7.Fhir.STU3 (not served here): FHIR JSON for the stand-in model, walked by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hl7.Fhir.Model;

namespace Hl7.Fhir.Serialization
{
    /// <summary>The names and types that map the model to FHIR JSON.</summary>
    internal static class FhirJsonMap
    {
        private static readonly Type[] ModelTypes = typeof(Resource).Assembly.GetTypes();

        internal static readonly Dictionary<string, Type> ResourceTypes = ModelTypes
            .Where(t => typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract)
            .ToDictionary(t => t.Name);

        /// <summary>The data types a choice element can hold, by the suffix of its JSON name.</summary>
        internal static readonly Dictionary<string, Type> ChoiceTypes = ModelTypes
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested && t != typeof(SimpleQuantity))
            .ToDictionary(TypeName);

        internal static string TypeName(Type type)
        {
            if (type == typeof(ResourceReference)) return "Reference";
            if (type == typeof(SimpleQuantity)) return "Quantity";
            return type.Name.StartsWith("Fhir") ? type.Name.Substring(4) : type.Name;
        }

        /// <summary>The element's properties, those of base classes first.</summary>
        internal static IEnumerable<PropertyInfo> Properties(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        internal static string JsonName(PropertyInfo property)
        {
            return property.Name == nameof(Element.ElementId) ? "id" : char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
        }

        internal static bool IsChoice(PropertyInfo property) => property.PropertyType == typeof(Element);

        /// <summary>Enums travel as their FHIR codes: EnteredInError is "entered-in-error".</summary>
        internal static string EnumCode(object value)
        {
            // The stub builds the code from the member name by putting a hyphen before each inner
            // capital and lowering it. The real library reads each code from the member's
            // EnumLiteral attribute instead.
            var name = value.ToString();
            return string.Concat(name.Select((c, i) => char.IsUpper(c) && i > 0 ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
        }
    }

    public static class FhirSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string SerializeResourceToJson(Resource resource)
        {
            return (ToNode(resource) ?? new JsonObject { ["resourceType"] = resource.ResourceType }).ToJsonString(Options);
        }

        private static JsonNode ToNode(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text.Length == 0 ? null : JsonValue.Create(text);
                case byte[] data:
                    return data.Length == 0 ? null : JsonValue.Create(Convert.ToBase64String(data));
                case Enum code:
                    return JsonValue.Create(FhirJsonMap.EnumCode(code));
                case bool flag:
                    return JsonValue.Create(flag);
                case int number:
                    return JsonValue.Create(number);
                case decimal number:
                    return JsonValue.Create(number);
                case DateTimeOffset instant:
                    return JsonValue.Create(instant.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
                case IPrimitive primitive:
                    return ToNode(primitive.ObjectValue);
                case IEnumerable list:
                    var array = new JsonArray(list.Cast<object>().Select(ToNode).Where(n => n != null).ToArray());
                    return array.Count == 0 ? null : array;
            }

            var node = new JsonObject();
            if (value is Resource resource)
            {
                node["resourceType"] = resource.ResourceType;
            }
            foreach (var property in FhirJsonMap.Properties(value.GetType()))
            {
                var propertyValue = property.GetValue(value);
                var child = ToNode(propertyValue);
                if (child != null)
                {
                    var name = FhirJsonMap.JsonName(property);
                    node[FhirJsonMap.IsChoice(property) ? name + FhirJsonMap.TypeName(propertyValue.GetType()) : name] = child;
                }
            }
            return node.Count == (value is Resource ? 1 : 0) ? null : node;
        }
    }

    public class FhirJsonParser
    {
        public T Parse<T>(string json) where T : Resource
        {
            var node = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("A FHIR resource must be a JSON object");
            var resource = FromNode(node, typeof(Resource));
            return resource as T ?? throw new FormatException($"The JSON holds a {((Resource)resource).ResourceType}, not a {typeof(T).Name}");
        }

        private static object FromNode(JsonNode node, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return node.GetValue<string>();
            if (type == typeof(byte[])) return Convert.FromBase64String(node.GetValue<string>());
            if (type == typeof(bool)) return node.GetValue<bool>();
            if (type == typeof(int)) return node.GetValue<int>();
            if (type == typeof(decimal)) return node.GetValue<decimal>();
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                var code = node.GetValue<string>();
                return Enum.GetValues(type).Cast<object>().FirstOrDefault(v => FhirJsonMap.EnumCode(v) == code)
                       ?? throw new FormatException($"'{code}' is not a code of {type.Name}");
            }
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in node.AsArray())
                {
                    list.Add(FromNode(item, itemType));
                }
                return list;
            }
            if (typeof(Resource).IsAssignableFrom(type))
            {
                var name = node["resourceType"]?.GetValue<string>();
                if (name == null || !FhirJsonMap.ResourceTypes.TryGetValue(name, out type))
                {
                    throw new FormatException($"Unknown resourceType '{name}'");
                }
            }
            if (typeof(IPrimitive).IsAssignableFrom(type))
            {
                var primitive = (IPrimitive)Activator.CreateInstance(type);
                primitive.ObjectValue = FromNode(node, type.GetProperty("Value").PropertyType);
                return primitive;
            }
            return FromObject(node.AsObject(), type);
        }

        /// <summary>
        /// Members of the JSON object that match no property are skipped without error here. The
        /// real FhirJsonParser, with default settings, rejects an unknown member with a
        /// FormatException.
        /// </summary>
        private static object FromObject(JsonObject node, Type type)
        {
            var value = Activator.CreateInstance(type);
            foreach (var property in FhirJsonMap.Properties(type))
            {
                var name = FhirJsonMap.JsonName(property);
                var propertyType = property.PropertyType;
                JsonNode child = null;
                if (FhirJsonMap.IsChoice(property))
                {
                    foreach (var pair in node.Where(p => p.Key.StartsWith(name)))
                    {
                        if (FhirJsonMap.ChoiceTypes.TryGetValue(pair.Key.Substring(name.Length), out var choiceType))
                        {
                            child = pair.Value;
                            propertyType = choiceType;
                        }
                    }
                }
                else
                {
                    child = node[name];
                }
                if (child != null)
                {
                    property.SetValue(value, FromNode(child, propertyType));
                }
            }
            return value;
        }
    }
}
