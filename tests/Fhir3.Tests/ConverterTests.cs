/*
 * Converts small interface stubs to FHIR STU3 JSON with JsonConverter3 and reads the output back
 * with System.Text.Json to check individual properties. The stubs hold fixed values, including
 * blank and null fields, to show which parts are left out. A location is also converted back
 * through ToResource and AsOrgLocation to check the round trip, and null inputs are shown to give
 * an empty string or null.
 */
using System.Collections.Generic;
using System.Text.Json;
using Common;
using Fhir3;
using Xunit;

namespace Fhir3.Tests
{
    public class ConverterTests
    {
        private class Metadata : IClinicalSystemMetadata
        {
            public string ClinicalSystemName => "Clinic";
            public string ClinicalSystemVersion => "7.1";
        }

        /// <summary>
        /// The ids are settable so each test can leave some of them out or make them blank.
        /// </summary>
        private class Session : IClinicalSystemSession
        {
            public string CurrentUserId { get; set; }
            public string CurrentPatientId { get; set; }
            public string OrganisationId { get; set; }
        }

        /// <summary>
        /// Locality and Email are empty and County is null, so the tests can show that blank parts
        /// are left out of the address and telecom. Name is settable so that a blank name can be
        /// tried.
        /// </summary>
        private class Organisation : IOrganisation
        {
            public string Identifier => "org1";
            public string NationalCode => "A12345";
            public string Name { get; set; }
            public string HouseNameOrFlat => "The Surgery";
            public string Street => "High Street";
            public string Locality => "";
            public string Town => "Leeds";
            public string County => null;
            public string PostCode => "LS1 1AA";
            public string Telephone => "0113 000 0000";
            public string Email => "";
            public string Fax => "0113 000 0001";
        }

        /// <summary>
        /// Title, two forenames and a surname, plus one coded identifier and a coded role, feed the
        /// name, identifier and contained PractitionerRole checks. Organisation is settable so it
        /// can be removed.
        /// </summary>
        private class User : IUser
        {
            public string Id => "12";
            public IEnumerable<KeyValuePair<string, string>> Identifiers => new[] { new KeyValuePair<string, string>("GMC", "G1234567") };
            public IOrganisation Organisation { get; set; } = new Organisation { Name = "Practice" };
            public PractitionerRole Role => PractitionerRole.Doctor;
            public KeyValuePair<string, string>? CodedRole => new KeyValuePair<string, string>("R0260", "General Medical Practitioner");
            public string Title => "Dr";
            public string Forenames => "Jane Ann";
            public string Surname => "Smith";
            public string Telephone => "0113 111 1111";
            public string Email => "jane@example.org";
            public string Fax => null;
        }

        /// <summary>
        /// One converter instance is shared by every test in this class.
        /// </summary>
        private static readonly JsonConverter3 Converter = new JsonConverter3();

        /// <summary>
        /// GetProperty throws when a property is missing, so every lookup on the returned element
        /// also asserts that the property is present.
        /// </summary>
        private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

        [Fact]
        public void MetadataGivesACapabilityStatement()
        {
            var json = Parse(Converter.FromMetadata(new Metadata()));

            Assert.Equal("CapabilityStatement", json.GetProperty("resourceType").GetString());
            Assert.Equal("Clinic", json.GetProperty("software").GetProperty("name").GetString());
            Assert.Equal("7.1", json.GetProperty("software").GetProperty("version").GetString());
            Assert.Equal("active", json.GetProperty("status").GetString());
            Assert.Equal("both", json.GetProperty("acceptUnknown").GetString());
            Assert.Equal("json", json.GetProperty("format")[0].GetString());
        }

        [Fact]
        public void SessionGivesABasicWithAReferencePerId()
        {
            // The three ids become Practitioner, Patient and Organization references, always in
            // this extension order.
            var json = Parse(Converter.FromSession(new Session { CurrentUserId = "12", CurrentPatientId = "34", OrganisationId = "56" }));

            Assert.Equal("Basic", json.GetProperty("resourceType").GetString());
            Assert.Equal("ACTIVESESSION", json.GetProperty("code").GetProperty("coding")[0].GetProperty("code").GetString());
            var extensions = json.GetProperty("extension");
            Assert.Equal("http://northwind.example/fhir-extensions/activeSession#activeUser", extensions[0].GetProperty("url").GetString());
            Assert.Equal("Practitioner/12", extensions[0].GetProperty("valueReference").GetProperty("reference").GetString());
            Assert.Equal("Patient/34", extensions[1].GetProperty("valueReference").GetProperty("reference").GetString());
            Assert.Equal("Organization/56", extensions[2].GetProperty("valueReference").GetProperty("reference").GetString());
        }

        [Fact]
        public void SessionWithoutIdsHasNoExtensions()
        {
            // A whitespace user id and a null organisation id are both dropped. When no id is set,
            // the extension property is left out entirely instead of being written as an empty
            // array.
            var json = Parse(Converter.FromSession(new Session { CurrentUserId = " ", CurrentPatientId = "34" }));

            var extension = Assert.Single(json.GetProperty("extension").EnumerateArray());
            Assert.Equal("Patient/34", extension.GetProperty("valueReference").GetProperty("reference").GetString());
            Assert.False(Parse(Converter.FromSession(new Session())).TryGetProperty("extension", out _));
        }

        [Fact]
        public void OrganisationGivesAnOrganizationWithItsAddressAndTelecom()
        {
            // A blank name is replaced by "Unknown", and the identifier uses the converter's
            // organisation scheme.
            var json = Parse(Converter.FromOrganisation(new Organisation { Name = " " }));

            Assert.Equal("org1", json.GetProperty("id").GetString());
            Assert.Equal("Unknown", json.GetProperty("name").GetString());
            Assert.Equal(FhirUtils3.OrganisationIdentifierScheme, json.GetProperty("identifier")[0].GetProperty("system").GetString());
            var address = json.GetProperty("address")[0];
            // Only non-empty parts are joined with ", ": the empty locality and null county drop
            // out. The two address lines are the house and the street.
            Assert.Equal("The Surgery, High Street, Leeds, LS1 1AA", address.GetProperty("text").GetString());
            Assert.Equal(2, address.GetProperty("line").GetArrayLength());
            Assert.Equal("work", address.GetProperty("use").GetString());
            // The empty email is left out, so the telecom holds the phone first and the fax
            // second.
            Assert.Equal(2, json.GetProperty("telecom").GetArrayLength());
            Assert.Equal("fax", json.GetProperty("telecom")[1].GetProperty("system").GetString());
        }

        [Fact]
        public void UserGivesAPractitionerWithAContainedRole()
        {
            var json = Parse(Converter.FromUser(new User()));

            Assert.Equal("Practitioner", json.GetProperty("resourceType").GetString());
            // The first identifier has use "secondary". The coded GMC identifier follows it, with
            // the key as the type text and the value as the identifier value.
            Assert.Equal("secondary", json.GetProperty("identifier")[0].GetProperty("use").GetString());
            Assert.Equal("G1234567", json.GetProperty("identifier")[1].GetProperty("value").GetString());
            Assert.Equal("GMC", json.GetProperty("identifier")[1].GetProperty("type").GetProperty("text").GetString());
            var name = json.GetProperty("name")[0];
            // The full name joins title, forenames and surname. The two given names come from
            // splitting the forenames on spaces.
            Assert.Equal("Dr Jane Ann Smith", name.GetProperty("text").GetString());
            Assert.Equal(2, name.GetProperty("given").GetArrayLength());
            var role = json.GetProperty("contained")[0];
            Assert.Equal("PractitionerRole", role.GetProperty("resourceType").GetString());
            // The contained role refers to the practitioner by Id but to the organisation by
            // NationalCode rather than by its Identifier.
            Assert.Equal("Practitioner/12", role.GetProperty("practitioner").GetProperty("reference").GetString());
            Assert.Equal("Organization/A12345", role.GetProperty("organization").GetProperty("reference").GetString());
            var code = role.GetProperty("code")[0];
            // The role enum gives the first coding in lowercase, and the coded role gives the
            // second coding and the text.
            Assert.Equal("doctor", code.GetProperty("coding")[0].GetProperty("code").GetString());
            Assert.Equal("R0260", code.GetProperty("coding")[1].GetProperty("code").GetString());
            Assert.Equal("General Medical Practitioner", code.GetProperty("text").GetString());
            // With no organisation, no PractitionerRole is contained.
            Assert.Empty(new User { Organisation = null }.ToPractitioner().Contained);
        }

        [Fact]
        public void LocationGivesALocationThatReadsBackAsAnOrgLocation()
        {
            var location = new OrgLocation
            {
                Id = "loc1", Code = "Y01", Name = "Branch", Description = "Branch surgery", Telephone = "0113",
                Lines = new[] { "1 Main Road" }, Town = "York", County = "", Postcode = "YO1 1AA",
            };

            var json = Converter.FromLocation(location);
            // The JSON is parsed back into a Location and then turned into an OrgLocation, so each
            // field can be compared with the input.
            var read = ((Hl7.Fhir.Model.Location)json.ToResource()).AsOrgLocation();

            Assert.Equal("1 Main Road, York, YO1 1AA", Parse(json).GetProperty("address").GetProperty("text").GetString());
            Assert.Equal("NationalCode", Parse(json).GetProperty("identifier")[0].GetProperty("type").GetProperty("text").GetString());
            // The empty county comes back as null, while every other scalar field survives
            // unchanged.
            Assert.Equal(new[] { "loc1", "Y01", "Branch", "Branch surgery", "0113", "York", null, "YO1 1AA" },
                new[] { read.Id, read.Code, read.Name, read.Description, read.Telephone, read.Town, read.County, read.Postcode });
            Assert.Equal(location.Lines, read.Lines);
        }

        [Fact]
        public void NullInputsGiveEmptyOrNull()
        {
            // The three string-returning converters give an empty string for null input, while
            // user, location and organisation conversion give null.
            Assert.Equal("", Converter.FromMetadata(null));
            Assert.Equal("", Converter.FromSession(null));
            Assert.Equal("", Converter.FromOrganisation(null));
            Assert.Null(Converter.FromUser(null));
            Assert.Null(Converter.FromLocation(null));
            Assert.Null(Converter.ToOrganization(null));
        }
    }
}
