/*
 * Turns clinical-system objects (metadata, session, organisation, user, location) into FHIR STU3
 * resources and serializes them to JSON through FhirUtils3. Each public From* method checks its
 * input for null first: metadata, session and organisation yield an empty string, while user and
 * location yield null. The static builders CreateCapabilityStatement and FromOrgLocation return
 * model objects, which the instance methods then serialize. A session becomes a Basic resource
 * whose extensions are references built by ActiveSessionResourceList and ResourceExtension.
 */
using Common;
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;

namespace Fhir3
{
    public class JsonConverter3 : IDataConverter
    {
        public string FromMetadata(IClinicalSystemMetadata metadata)
        {
            if (metadata != null)
            {
                return FhirUtils3.ToJson(CreateCapabilityStatement(metadata.ClinicalSystemName, metadata.ClinicalSystemVersion));
            }
            return string.Empty;
        }

        /// <summary>
        /// All fields are fixed except the software name and version, so every call advertises FHIR
        /// 3.0.1 with JSON as the only format.
        /// </summary>
        public static CapabilityStatement CreateCapabilityStatement(string softwareName, string softwareVersion)
        {
            return new CapabilityStatement
            {
                Version = "3",
                Name = "ClinicalSystemWrapper",
                Title = "Northwind Clinical System Connector",
                Status = PublicationStatus.Active,
                Experimental = true,
                Date = "2018-01-01",
                Publisher = "Northwind Health",
                Kind = CapabilityStatement.CapabilityStatementKind.Capability,
                Software = new CapabilityStatement.SoftwareComponent
                {
                    Name = softwareName,
                    Version = softwareVersion,
                },
                FhirVersion = "3.0.1",
                AcceptUnknown = CapabilityStatement.UnknownContentCode.Both,
                Format = new[] { "json" },
            };
        }

        public string FromSession(IClinicalSystemSession session)
        {
            if (session == null)
            {
                return String.Empty;
            }
            // The custom code marks this Basic resource as an active session, and the extensions
            // carry its user, patient and organisation references.
            return FhirUtils3.ToJson(new global::Hl7.Fhir.Model.Basic
            {
                Code = new global::Hl7.Fhir.Model.CodeableConcept("https://northwind.example/fhir/other-resource-type", "ACTIVESESSION"),
                Extension = ActiveSessionResourceList(session),
            });
        }


        public string FromOrganisation(IOrganisation organisation)
        {
            if (organisation != null)
            {
                return FhirUtils3.ToJson(FhirUtils3.ToOrganization(organisation));
            }
            return String.Empty;
        }

        public string FromUser(IUser user)
        {
            // Returns null rather than the empty string FromOrganisation gives, so callers must
            // handle both.
            if (user == null) { return null; }
            return FhirUtils3.ToJson(FhirUtils3.ToPractitioner(user));
        }

        public string FromLocation(IOrgLocation location)
        {
            // FromOrgLocation returns null for a null location itself, so calling it before the
            // null check causes no exception; a null location ends as a null string.
            var prac = FromOrgLocation(location);
            if (location != null)
            {
                return FhirUtils3.ToJson(prac);
            }
            return null;
        }

        public static Location FromOrgLocation(IOrgLocation location)
        {
            if (location != null)
            {
                return new Location
                {
                    Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Location-1"),
                    Id = location.Id,
                    Identifier = NationalCodeIdentifier(location.Code),
                    Name = location.Name,
                    Description = location.Description,
                    Telecom = FhirUtils3.CreateWorkTelecomList(location.Telephone, location.Email, location.Fax),
                    Address = FhirUtils3.CreateAddress(location),
                };
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of an empty list when the code is null or empty, which leaves the
        /// Location's Identifier unset.
        /// </summary>
        private static List<Identifier> NationalCodeIdentifier(string code)
        {
            if (!String.IsNullOrEmpty(code))
            {
                return FhirUtils3.CreateIdentifierList("https://fhir.nhs.uk/Id/ods-site-code", code, "NationalCode");
            }
            return null;
        }

        /// <summary>
        /// Hands back the model object itself, not JSON, typed as object.
        /// </summary>
        public object ToOrganization(IOrganisation organisation)
        {
            return FhirUtils3.ToOrganization(organisation);
        }

        private static List<Extension> ActiveSessionResourceList(IClinicalSystemSession session)
        {
            var list = new List<Extension> { 
                ResourceExtension("http://northwind.example/fhir-extensions/activeSession","#activeUser", FhirResourceReference.Practitioner, session.CurrentUserId),
                ResourceExtension("http://northwind.example/fhir-extensions/activeSession","#activePatient", FhirResourceReference.Patient, session.CurrentPatientId),
                ResourceExtension("http://northwind.example/fhir-extensions/activeSession","#Organization",  FhirResourceReference.Organization, session.OrganisationId),
            };
            // ResourceExtension returns null for a blank id, and those entries are dropped here.
            // For example, a session with a user id and organisation id but no patient id yields
            // two extensions, #activeUser then #Organization, in list order.
            list.RemoveAll(item => item == null);
            return list;
        }

        private static Extension ResourceExtension(string url, string urlfragment, FhirResourceReference name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // The URL is the base joined directly to the fragment, giving for example the
            // activeSession URL followed by "#activeUser".
            return new Extension { Url = $"{url}{urlfragment}", Value = FhirUtils3.ResourceReference(name, value) };
        }
    }
}
