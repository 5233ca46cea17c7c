using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class Utils
    {
        /// <summary>
        /// Joins the values that are not blank with the separator.
        /// </summary>
        public static string SeparatedStrings(string separator, params string[] values)
        {
            return string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        /// <summary>
        /// The words of a title or forenames; null when blank.
        /// </summary>
        public static string[] GetStringAsArray(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool IsExactType<T>(object value)
        {
            return value != null && value.GetType() == typeof(T);
        }

        /// <summary>
        /// The comma-separated profile URLs; null when blank.
        /// </summary>
        public static string[] GetProfiles(string profileName)
        {
            return string.IsNullOrWhiteSpace(profileName) ? null : profileName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    public static class CodeScheme
    {
        private static readonly Dictionary<string, string> FhirSchemes = new Dictionary<string, string>
        {
            { "SNOMED", "http://snomed.info/sct" },
            { "READ2", "http://read.info/readv2" },
            { "CTV3", "http://read.info/ctv3" },
        };

        /// <summary>
        /// The extensions that hold a SNOMED CT description id directly, in order of preference.
        /// </summary>
        public static readonly string[] SnomedDescriptionIdExtensionUrls =
        {
            "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-coding-sctdescid",
            "http://fhir.mireto.com/snomedDescriptionId",
        };

        /// <summary>
        /// Maps a short scheme name to its FHIR system URI; any other text is left as it is.
        /// </summary>
        public static string PreferredFhirScheme(string scheme)
        {
            return scheme != null && FhirSchemes.TryGetValue(scheme, out var uri) ? uri : scheme;
        }

        /// <summary>
        /// True when the system is the scheme, as its short name or its FHIR system URI.
        /// </summary>
        public static bool MatchesScheme(string system, string scheme)
        {
            return system != null && (system == scheme || system == PreferredFhirScheme(scheme));
        }
    }

    public static class CommonExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        public static int ItemCount<T>(this IEnumerable<T> items)
        {
            return items?.Count() ?? 0;
        }

        public static string EmptyStringToNull(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
        {
            return key != null && dictionary.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// A role is valid when it is present with a code.
        /// </summary>
        public static bool IsValidRole(this KeyValuePair<string, string>? role, out string code, out string display)
        {
            code = role?.Key;
            display = role?.Value;
            return !string.IsNullOrWhiteSpace(code);
        }

        public static string AddressToString(this IOrgLocation location)
        {
            var parts = (location.Lines ?? new string[0]).Concat(new[] { location.Town, location.County, location.Postcode });
            return Utils.SeparatedStrings(", ", parts.ToArray());
        }
    }
}
