// Stand-in for Hl7.Fhir.STU3 (not served here): the FHIR STU3 data types that the project calls.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Hl7.Fhir.Model
{
    public class Coding : Element
    {
        public Coding() { }
        public Coding(string system, string code, string display = null)
        {
            System = system;
            Code = code;
            Display = display;
        }
        public string System { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public class CodeableConcept : Element
    {
        public CodeableConcept() { }
        public CodeableConcept(string system, string code)
        {
            Coding.Add(new Coding(system, code));
        }
        public List<Coding> Coding { get; set; } = new List<Coding>();
        public string Text { get; set; }
    }

    public class Identifier : Element
    {
        public enum IdentifierUse { Usual, Official, Temp, Secondary }
        public IdentifierUse? Use { get; set; }
        public CodeableConcept Type { get; set; }
        public string System { get; set; }
        public string Value { get; set; }
    }

    public class Period : Element
    {
        public Period() { }
        public Period(FhirDateTime start, FhirDateTime end)
        {
            Start = start?.Value;
            End = end?.Value;
        }
        public string Start { get; set; }
        public string End { get; set; }
    }

    /// <summary>
    /// In this stub Quantity carries only Value and Unit and has no Comparator, System or Code
    /// property, although it declares QuantityComparator; the real Hl7.Fhir Quantity has all three.
    /// </summary>
    public class Quantity : Element
    {
        public enum QuantityComparator { LessThan, LessOrEqual, GreaterOrEqual, GreaterThan }
        public decimal? Value { get; set; }
        public string Unit { get; set; }
    }

    public class SimpleQuantity : Quantity
    {
    }

    public class HumanName : Element
    {
        public enum NameUse { Usual, Official, Temp, Nickname, Anonymous, Old, Maiden }
        public NameUse? Use { get; set; }
        public string Text { get; set; }
        public string Family { get; set; }
        public IEnumerable<string> Given { get; set; }
        public IEnumerable<string> Prefix { get; set; }
    }

    public class Address : Element
    {
        public enum AddressUse { Home, Work, Temp, Old }
        public AddressUse? Use { get; set; }
        public string Text { get; set; }
        public IEnumerable<string> Line { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string PostalCode { get; set; }
    }

    public class ContactPoint : Element
    {
        public enum ContactPointSystem { Phone, Fax, Email, Pager, Url, Sms, Other }
        public enum ContactPointUse { Home, Work, Temp, Old, Mobile }
        public ContactPointSystem? System { get; set; }
        public string Value { get; set; }
        public ContactPointUse? Use { get; set; }
    }

    public class Annotation : Element
    {
        [Required]
        public string Text { get; set; }
    }

    public class Attachment : Element
    {
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
    }

    public class ResourceReference : Element
    {
        public string Reference { get; set; }
        public Identifier Identifier { get; set; }
        public string Display { get; set; }
    }

    public class Dosage : Element
    {
        public string Text { get; set; }
    }

    public enum AdministrativeGender { Male, Female, Other, Unknown }
    public enum PublicationStatus { Draft, Active, Retired, Unknown }
    public enum ObservationStatus { Registered, Preliminary, Final, Amended, Corrected, Cancelled, EnteredInError, Unknown }
    public enum DocumentReferenceStatus { Current, Superseded, EnteredInError }
    public enum ParticipationStatus { Accepted, Declined, Tentative, NeedsAction }
}
