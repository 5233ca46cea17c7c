// Stand-in for Hl7.Fhir.STU3 (not served here): the base classes of the FHIR STU3 model that the project calls.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Hl7.Fhir.Model
{
    /// <summary>An element or resource that carries extensions.</summary>
    public interface IExtendable
    {
        List<Extension> Extension { get; set; }
    }

    public abstract class Element : IExtendable
    {
        public string ElementId { get; set; }
        /// <summary>
        /// When set to null, this list stays null in this stub and AddExtension throws. Hl7.Fhir's
        /// generated getter instead creates a new empty list.
        /// </summary>
        public List<Extension> Extension { get; set; } = new List<Extension>();
    }

    public abstract class BackboneElement : Element
    {
    }

    public abstract class Resource
    {
        public string Id { get; set; }
        public Meta Meta { get; set; }

        /// <summary>The FHIR name of the resource's type, such as "Observation".</summary>
        public string ResourceType => GetType().Name;
    }

    public abstract class DomainResource : Resource, IExtendable
    {
        public List<Resource> Contained { get; set; } = new List<Resource>();
        public List<Extension> Extension { get; set; } = new List<Extension>();
    }

    public class Extension : Element
    {
        [Required]
        public string Url { get; set; }
        /// <summary>A choice element: value[x].</summary>
        public Element Value { get; set; }
    }

    public class Meta : Element
    {
        public IEnumerable<string> Profile { get; set; }
    }

    /// <summary>A primitive data type that stands as a choice element's value.</summary>
    public interface IPrimitive
    {
        object ObjectValue { get; set; }
    }

    public abstract class Primitive<T> : Element, IPrimitive
    {
        protected Primitive() { }
        protected Primitive(T value) { Value = value; }
        public T Value { get; set; }
        object IPrimitive.ObjectValue { get => Value; set => Value = (T)value; }
    }

    public class FhirString : Primitive<string> { public FhirString() { } public FhirString(string value) : base(value) { } }
    public class FhirBoolean : Primitive<bool?> { public FhirBoolean() { } public FhirBoolean(bool? value) : base(value) { } }
    public class Integer : Primitive<int?> { public Integer() { } public Integer(int? value) : base(value) { } }
    public class PositiveInt : Primitive<int?> { public PositiveInt() { } public PositiveInt(int? value) : base(value) { } }
    public class Id : Primitive<string> { public Id() { } public Id(string value) : base(value) { } }
    public class Code : Primitive<string> { public Code() { } public Code(string value) : base(value) { } }
    public class Markdown : Primitive<string> { public Markdown() { } public Markdown(string value) : base(value) { } }

    public class FhirDateTime : Primitive<string>
    {
        public FhirDateTime() { }
        public FhirDateTime(string value) : base(value) { }
        public FhirDateTime(System.DateTime value)
            : base(value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + (value.Kind == System.DateTimeKind.Utc ? "Z" : value.ToString("zzz"))) { }
    }

    public static class ExtensionMethods
    {
        public static Extension GetExtension(this IExtendable extendable, string url)
        {
            return extendable.Extension?.FirstOrDefault(e => e.Url == url);
        }

        public static void AddExtension(this IExtendable extendable, string url, Element value)
        {
            extendable.Extension.Add(new Extension { Url = url, Value = value });
        }

        public static string GetStringExtension(this IExtendable extendable, string url)
        {
            return (extendable.GetExtension(url)?.Value as FhirString)?.Value;
        }
    }
}
