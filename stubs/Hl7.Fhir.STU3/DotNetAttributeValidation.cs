// Stand-in for Hl7.Fhir.STU3 (not served here): checks the elements that FHIR STU3 makes mandatory.
using System.Collections;
using System.ComponentModel.DataAnnotations;
using Hl7.Fhir.Model;

namespace Hl7.Fhir.Validation
{
    public static class DotNetAttributeValidation
    {
        /// <summary>
        /// Throws a ValidationException when a mandatory element is missing on the value or, with
        /// recurse, on any element or resource beneath it.
        /// </summary>
        public static void Validate(object value, bool recurse = false, ValidationContext context = null)
        {
            Validator.ValidateObject(value, context ?? new ValidationContext(value), true);
            if (!recurse)
            {
                return;
            }
            foreach (var property in value.GetType().GetProperties())
            {
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var child = property.GetValue(value);
                var children = child is IEnumerable list && !(child is string) ? list : new[] { child };
                foreach (var item in children)
                {
                    if (item is Element || item is Resource)
                    {
                        Validate(item, true);
                    }
                }
            }
        }
    }
}
