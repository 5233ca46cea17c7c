using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Turns the clinical system's data into the text that is sent on.
    /// </summary>
    public interface IDataConverter
    {
        string FromMetadata(IClinicalSystemMetadata metadata);
        string FromSession(IClinicalSystemSession session);
        string FromOrganisation(IOrganisation organisation);
        string FromUser(IUser user);
        string FromLocation(IOrgLocation location);
        object ToOrganization(IOrganisation organisation);
    }

    public interface IClinicalSystemMetadata
    {
        string ClinicalSystemName { get; }
        string ClinicalSystemVersion { get; }
    }

    public interface IClinicalSystemSession
    {
        string CurrentUserId { get; }
        string CurrentPatientId { get; }
        string OrganisationId { get; }
    }

    public interface IOrganisation
    {
        string Identifier { get; }
        string NationalCode { get; }
        string Name { get; }
        string HouseNameOrFlat { get; }
        string Street { get; }
        string Locality { get; }
        string Town { get; }
        string County { get; }
        string PostCode { get; }
        string Telephone { get; }
        string Email { get; }
        string Fax { get; }
    }

    public interface IUser
    {
        string Id { get; }
        /// <summary>Each identifier's description as the key and its value as the value.</summary>
        IEnumerable<KeyValuePair<string, string>> Identifiers { get; }
        IOrganisation Organisation { get; }
        PractitionerRole Role { get; }
        /// <summary>A role outside the enum: its code as the key and its display as the value.</summary>
        KeyValuePair<string, string>? CodedRole { get; }
        string Title { get; }
        string Forenames { get; }
        string Surname { get; }
        string Telephone { get; }
        string Email { get; }
        string Fax { get; }
    }

    public interface IOrgLocation
    {
        string Id { get; }
        string Code { get; }
        string Name { get; }
        string Description { get; }
        string Telephone { get; }
        string Email { get; }
        string Fax { get; }
        string[] Lines { get; }
        string Town { get; }
        string County { get; }
        string Postcode { get; }
    }

    public class OrgLocation : IOrgLocation
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string[] Lines { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }
    }

    /// <summary>
    /// Practitioner roles; each lower-cased name is its code in http://hl7.org/fhir/practitioner-role.
    /// </summary>
    public enum PractitionerRole
    {
        None,
        Doctor,
        Nurse,
        Pharmacist,
        Researcher,
        Teacher,
        Ict,
    }

    /// <summary>
    /// The resource types that a reference names before "/id".
    /// </summary>
    public enum FhirResourceReference
    {
        None,
        Practitioner,
        Patient,
        Organization,
        Encounter,
        Observation,
    }

    public enum BloodPressureType
    {
        NotBloodPressure,
        Systolic,
        Diastolic,
        LinkedBloodPressure,
    }
}
