/*
 * Extension and factory helpers that turn internal user, organisation, location and clinical
 * values into STU3 FHIR model objects, and read values back out of them. Most builders return null
 * when their key input is empty, and the list wrappers then return null instead of an empty list,
 * so callers can assign results straight onto resource properties. The TryAdd helpers rely on that
 * and skip null values, so optional data simply leaves no extension behind. DateTime.MinValue
 * stands for "no date" in both directions, and contained resources are linked by "#id" references
 * that GetContained resolves again. The only shared state is the static parser and the
 * registration-type table, which are never modified after they are created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Hl7.Fhir.Validation;
using Annotation = Hl7.Fhir.Model.Annotation;
using Bundle = Hl7.Fhir.Model.Bundle;
using Coding = Hl7.Fhir.Model.Coding;
using Extension = Hl7.Fhir.Model.Extension;
using Identifier = Hl7.Fhir.Model.Identifier;
using Location = Hl7.Fhir.Model.Location;
using Meta = Hl7.Fhir.Model.Meta;
using PractitionerRole = Hl7.Fhir.Model.PractitionerRole;
using Resource = Hl7.Fhir.Model.Resource;

namespace Fhir3
{
    public static class FhirUtils3
    {
        /// <summary>
        /// System URI written on every organisation identifier this class builds, including the one
        /// inside OrganisationReference, whichever scheme the value was read from.
        /// </summary>
        public const string OrganisationIdentifierScheme = "https://fhir.nhs.uk/Id/ods-organization-code";

        /// <summary>
        /// Code system for codings built from the Common.PractitionerRole enum in
        /// PractitionerRoleAsCodeableConcept.
        /// </summary>
        private const string PractitionerRoleScheme = "http://hl7.org/fhir/practitioner-role";
        /// <summary>
        /// Maps a registration-type code letter to its display text;
        /// AddCareConnectRegistrationExtension is the only reader. For example, "T" gives the
        /// display "Temporary".
        /// </summary>
        private static readonly Dictionary<string, string> CareConnectRegistrationTypes = new Dictionary<string, string>
        {
            { "E", "Emergency" },
            { "IN", "Immediately necessary" },
            { "P", "Private" },
            { "R", "Regular" },
            { "T", "Temporary" },
            { "S", "Synthetic Record" },
            { "O", "Other" },
        };

        #region Organisation

        /// <summary>
        /// Null in gives null out. Otherwise the resource Id comes from organisation.Identifier,
        /// while the FHIR identifier list is built from NationalCode and is null when that code is
        /// empty.
        /// </summary>
        public static Organization ToOrganization(this IOrganisation organisation)
        {
            if (organisation == null)
            {
                return null;
            }
            return new Organization
            {
                // Needs https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Organization-1
                Meta = MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Organization-1"),
                Id = organisation.Identifier,
                Identifier = CreateIdentifierList(OrganisationIdentifierScheme, organisation.NationalCode),
                Name = string.IsNullOrWhiteSpace(organisation.Name) ? "Unknown" : organisation.Name,
                Address = new List<Address> { CreateAddress(organisation) },
                Telecom = CreateTelecomList(organisation),
            };
        }

        #endregion

        #region Practitioner

        /// <summary>
        /// Builds a Practitioner whose Id and secondary identifier both come from user.Id. It also
        /// adds an optional contained PractitionerRole that links the user to their organisation.
        /// </summary>
        public static Practitioner ToPractitioner(this IUser user)
        {
            return new Practitioner
            {
                // STU3
                Meta = MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Practitioner-1"),

                Id = user.Id,
                Identifier = GetFhirIdentifier(user.Id, user.Identifiers),
                Name = CreateHumanNameList(user),
                Telecom = CreateTelecomList(user),
                Contained = ToPractitionerRole(user) is PractitionerRole role ? new List<Resource> { role } : new List<Resource>(),
            };
        }

        private static PractitionerRole ToPractitionerRole(IUser user)
        {
            // No role is produced without the organisation's national code. Contained is then left
            // empty.
            if (string.IsNullOrWhiteSpace(user?.Organisation?.NationalCode))
            {
                return null;
            }

            // The practitioner link has the form "Practitioner/{user.Id}", and the organisation
            // link points at the national code rather than at a resource id.
            return new PractitionerRole
            {
                Practitioner = ResourceReference(FhirResourceReference.Practitioner, user.Id),
                Organization = GetFhirOrganisationResourceReference(user.Organisation),
                Code = GetFhirRole(user.Role, user.CodedRole),
            };
        }

        /// <summary>
        /// The user id, when present, comes first as a Secondary identifier. Each pair follows,
        /// with its Value becoming the identifier value and its Key becoming the Type text. The
        /// method returns null when nothing was added.
        /// </summary>
        private static List<Identifier> GetFhirIdentifier(string userId, IEnumerable<KeyValuePair<string, string>> identifiers)
        {
            var list = new List<Identifier>();
            if (!string.IsNullOrEmpty(userId))
            {
                list.Add(new Identifier { Use = Identifier.IdentifierUse.Secondary, Value = userId });
            }
            if (identifiers != null)
            {
                // The argument order is (value, description), so a pair such as ("Local", "123")
                // gives the value "123" with the type text "Local".
                list.AddRange(identifiers.Select(kvp => CreateIdentifier(kvp.Value, kvp.Key)));
            }
            return list.Count == 0 ? null : list;
        }

        private static ResourceReference GetFhirOrganisationResourceReference(IOrganisation organisation)
        {
            // Gives "Organization/{NationalCode}", or null when the organisation or its code is
            // missing or whitespace.
            return string.IsNullOrWhiteSpace(organisation?.NationalCode) ? null : new ResourceReference
            {
                Reference = $"{FhirResourceReference.Organization}/{organisation.NationalCode}",
            };
        }

        /// <summary>
        /// Combines the enum role and the alternative coded role into one concept. It returns null
        /// only when the enum is None and the alternative role does not pass IsValidRole.
        /// </summary>
        private static List<CodeableConcept> GetFhirRole(Common.PractitionerRole role, KeyValuePair<string, string>? altRole)
        {
            var codeableConcept = PractitionerRoleAsCodeableConcept(role);
            // Passed by ref because AddAdditionalRoleCoding may replace a null concept with a new
            // one, and the new one must come back here.
            AddAdditionalRoleCoding(ref codeableConcept, altRole);
            return codeableConcept == null ? null : new List<CodeableConcept> { codeableConcept };
        }

        /// <summary>
        /// The enum name becomes both parts of the coding. For example, a role named Doctor gives
        /// code "doctor" and display "Doctor" under PractitionerRoleScheme.
        /// </summary>
        private static CodeableConcept PractitionerRoleAsCodeableConcept(Common.PractitionerRole role)
        {
            if (role == Common.PractitionerRole.None)
            {
                return null;
            }
            var displayTerm = role.ToString();
            var code = displayTerm.ToLowerInvariant();
            return CreateCodeableConcept(PractitionerRoleScheme, code, displayTerm);
        }

        /// <summary>
        /// Does nothing unless IsValidRole yields a code and display. If the enum gave no concept,
        /// the alternative role becomes the whole concept. Otherwise it is added as a second coding
        /// and its display replaces the concept Text.
        /// </summary>
        private static void AddAdditionalRoleCoding(ref CodeableConcept codeableConcept, KeyValuePair<string, string>? role)
        {
            string code;
            string display;
            if (!role.IsValidRole(out code, out display))
            {
                return;
            }

            if (codeableConcept == null)
            {
                codeableConcept = CreateCodeableConcept("Role", code, display);
                return;
            }

            codeableConcept.AddCoding("Role", code, display);
            codeableConcept.Text = display;
        }

        /// <summary>
        /// CreateHumanName never returns null for a non-null user, so this gives null only when
        /// user is null.
        /// </summary>
        public static List<HumanName> CreateHumanNameList(IUser user)
        {
            var humanName = CreateHumanName(user);
            return humanName == null ? null : new List<HumanName> { humanName };
        }

        public static HumanName CreateHumanName(IUser user)
        {
            return user == null ? null : CreateHumanName(user.Title, user.Forenames, user.Surname);
        }

        public static List<HumanName> CreateHumanNameList(string title, string forenames, string surname)
        {
            var humanName = CreateHumanName(title, forenames, surname);
            return humanName == null ? null : new List<HumanName> { humanName };
        }

        /// <summary>
        /// Builds one Official name. Text joins title, forenames and surname with spaces through
        /// Utils.SeparatedStrings, and the title and forenames are also split into Prefix and Given
        /// through Utils.GetStringAsArray.
        /// </summary>
        public static HumanName CreateHumanName(string title, string forenames, string surname)
        {
            return new HumanName
            {
                Use = HumanName.NameUse.Official,
                Text = Utils.SeparatedStrings(" ", title, forenames, surname),
                Prefix = Utils.GetStringAsArray(title),
                Given = Utils.GetStringAsArray(forenames),
                Family = surname,
            };
        }


        #endregion

        #region CodeableConcept

        /// <summary>
        /// Appends a coding only to a concept whose Coding list already exists and only when the
        /// code is non-empty. The scheme goes through CodeScheme.PreferredFhirScheme first.
        /// </summary>
        public static void AddCoding(this CodeableConcept codeableConcept, string scheme, string code, string display)
        {
            if (codeableConcept?.Coding == null || string.IsNullOrEmpty(code))
            {
                return;
            }
            codeableConcept.Coding.Add(new Coding(CodeScheme.PreferredFhirScheme(scheme), code, display));
        }

        /// <summary>
        /// Same null rule as CreateCodeableConcept(scheme, code, display), wrapped in a one-item
        /// list.
        /// </summary>
        public static List<CodeableConcept> CreateCodeableConceptList(string scheme, string code, string display)
        {
            var codeableConcept = CreateCodeableConcept(scheme, code, display);
            return codeableConcept == null ? null : new List<CodeableConcept> { codeableConcept };
        }

        /// <summary>
        /// Text-only concept; IsDrugAllergy later matches this exact text on a reaction
        /// manifestation.
        /// </summary>
        public static List<CodeableConcept> DrugAllergyConcept()
        {
            return CreateCodeableConceptList("Drug allergy");
        }

        public static List<CodeableConcept> CreateCodeableConceptList(string text, bool rejectEmptyText = false)
        {
            var concept = CreateCodeableConcept(text, rejectEmptyText);
            return concept == null ? null : new List<CodeableConcept> { concept };
        }

        /// <summary>
        /// With empty text, the result depends on rejectEmptyText: true gives null, false gives a
        /// placeholder concept whose Text is "&lt;Empty entry&gt;".
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string text, bool rejectEmptyText = false)
        {
            if (!string.IsNullOrEmpty(text))
            {
                return new CodeableConcept { Text = text };
            }
            return rejectEmptyText ? null : new CodeableConcept { Text = "<Empty entry>" };
        }

        /// <summary>
        /// With an empty code this falls back to a text-only concept built from display, and an
        /// empty display then produces the "&lt;Empty entry&gt;" placeholder. With a code, Text and
        /// the single coding share the display.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string scheme, string code, string display)
        {
            return string.IsNullOrEmpty(code) ? CreateCodeableConcept(display) : new CodeableConcept
            {
                Text = display,
                Coding = new List<Coding> { new Coding(CodeScheme.PreferredFhirScheme(scheme), code, display) },
            };
        }

        /// <summary>
        /// Always returns two codings: a fixed severity coding chosen by isSevere, followed by the
        /// caller's alternative coding exactly as given, even when its parts are null.
        /// </summary>
        public static CodeableConcept SeverityToCodeableConcept(
            bool isSevere,
            string altSystem,
            string altCode,
            string altDescription)
        {
            return new CodeableConcept
            {
                Coding = new List<Coding>
                {
                    new Coding
                    {
                        System = CodeScheme.PreferredFhirScheme("SNOMED"),
                        Code = isSevere ? "24484000" : "255604002",
                        Display = isSevere ? "Severe" : "Mild",
                    },
                    new Coding
                    {
                        System = altSystem,
                        Code = altCode,
                        Display = altDescription,
                    },
                },
            };
        }

        /// <summary>
        /// Builds the primary concept first. A non-empty displayTerm then overrides its Text. A
        /// second coding is added only when both altScheme and altCode are present, and it reuses
        /// value as its display.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(
            string scheme,
            string code,
            string value,
            string altScheme,
            string altCode,
            string displayTerm = null)
        {
            var codeableConcept = CreateCodeableConcept(scheme, code, value);
            if (!string.IsNullOrEmpty(displayTerm))
            {
                codeableConcept.Text = displayTerm;
            }
            if (string.IsNullOrEmpty(altScheme) || string.IsNullOrEmpty(altCode))
            {
                return codeableConcept;
            }

            // Coding is dereferenced directly, so this relies on the concept built above already
            // having a Coding list.
            codeableConcept.Coding.Add(new Coding(CodeScheme.PreferredFhirScheme(altScheme), altCode, value));
            return codeableConcept;
        }

        /// <summary>
        /// True only when the extension value is a FhirBoolean set to true; a missing extension, a
        /// different value type or false all give false.
        /// </summary>
        public static bool GetBooleanExtension(this IExtendable extendable, string extensionUrl)
        {
            var value = extendable.GetExtensionByUrl(extensionUrl) as FhirBoolean;
            return value?.Value == true;
        }

        /// <summary>
        /// These typed getters return null when the extension is absent or its value is of another
        /// FHIR type.
        /// </summary>
        public static CodeableConcept GetCodeableConceptExtension(this IExtendable extendable, string extensionUrl)
        {
            return extendable.GetExtensionByUrl(extensionUrl) as CodeableConcept;
        }

        public static Coding GetCodingExtension(this IExtendable extendable, string extensionUrl)
        {
            return extendable.GetExtensionByUrl(extensionUrl) as Coding;
        }

        public static int? GetIntExtension(this IExtendable extendable, string extensionUrl)
        {
            var value = extendable.GetExtensionByUrl(extensionUrl) as Integer;
            return value?.Value;
        }

        public static string GetStrExtension(this IExtendable extendable, string extensionUrl)
        {
            var fhirString = extendable.GetExtensionByUrl(extensionUrl) as FhirString;
            return fhirString?.Value;
        }

        public static string GetIdExtension(this IExtendable extendable, string extensionUrl)
        {
            var id = extendable.GetExtensionByUrl(extensionUrl) as Id;
            return id?.Value;
        }

        /// <summary>
        /// Tries several URLs in order and returns the first one that holds an Id value.
        /// </summary>
        public static string GetIdExtension(this IExtendable extendable, string[] extensionUrl)
        {
            var id = extendable.GetExtensionByUrl(extensionUrl) as Id;
            return id?.Value;
        }

        /// <summary>
        /// Returns null when there are no extensions or no URL list; otherwise the URLs are tried
        /// in array order.
        /// </summary>
        public static Element GetExtensionByUrl(this IExtendable extendable, string[] extensionUrl)
        {
            if (extendable?.Extension == null || extensionUrl == null)
            {
                return null;
            }
            return extendable.GetFirstExtensionFromList(extensionUrl);
        }

        public static Element GetFirstExtensionFromList(this IExtendable extendable, string[] extensionUrl)
        {
            // Takes the value of the first URL that has a non-null extension value, so earlier
            // URLs in the array win over later ones.
            return extensionUrl.Select(url => extendable.GetExtension(url)?.Value).FirstOrDefault(value => value != null);
        }

        /// <summary>
        /// Null for a null extendable or one with no Extension list; otherwise the value of the
        /// extension with this URL, if any.
        /// </summary>
        public static Element GetExtensionByUrl(this IExtendable extendable, string extensionUrl)
        {
            return extendable?.Extension == null ? null : extendable.GetExtension(extensionUrl)?.Value;
        }

        /// <summary>
        /// First looks for a nested "descriptionId" Id inside the description-id extension. If that
        /// gives nothing, it tries the URLs in CodeScheme.SnomedDescriptionIdExtensionUrls directly
        /// on the coding.
        /// </summary>
        public static string GetSnomedDescriptionId(this Coding coding)
        {
            return coding?.GetExtension("https://fhir.nhs.uk/STU3/StructureDefinition/Extension-coding-sctdescid")?.GetIdExtension("descriptionId") ??
                   coding.GetIdExtension(CodeScheme.SnomedDescriptionIdExtensionUrls);
        }

        #endregion

        #region Identifier

        /// <summary>
        /// Null when value is empty; otherwise a one-item list.
        /// </summary>
        public static List<Identifier> CreateIdentifierList(string scheme, string value, string description = null)
        {
            var identifier = CreateIdentifier(scheme, value, description);
            return identifier == null ? null : new List<Identifier>
            {
                identifier,
            };
        }

        public static Identifier CreateIdentifier(string value, string description)
        {
            return CreateIdentifier(null, value, description);
        }

        /// <summary>
        /// Returns null when value is empty. The description becomes the Type text, and a missing
        /// description leaves Type null instead of a placeholder because rejectEmptyText is passed
        /// as true.
        /// </summary>
        public static Identifier CreateIdentifier(string scheme, string value, string description)
        {
            return string.IsNullOrEmpty(value) ? null : new Identifier
            {
                System = scheme,
                Value = value,
                Type = CreateCodeableConcept(description, true),
            };
        }

        public static Identifier CreateBasicIdentifier(string value)
        {
            return CreateBasicIdentifier(null, value);
        }

        /// <summary>
        /// Like CreateIdentifier but never sets a Type; null when value is empty.
        /// </summary>
        public static Identifier CreateBasicIdentifier(string scheme, string value)
        {
            return string.IsNullOrEmpty(value) ? null : new Identifier
            {
                System = scheme,
                Value = value,
            };
        }

        public static List<Identifier> CreateBasicIdentifierList(string scheme, string value)
        {
            var identifier = CreateBasicIdentifier(scheme, value);
            return identifier == null ? null : new List<Identifier>
            {
                identifier,
            };
        }

        #endregion

        #region Address

        /// <summary>
        /// Organisation addresses are tagged with Work use.
        /// </summary>
        public static Address CreateAddress(IOrganisation organisation)
        {
            return organisation == null ? null : CreateAddress(
                organisation.HouseNameOrFlat,
                organisation.Street,
                organisation.Locality,
                organisation.Town,
                organisation.County,
                organisation.PostCode,
                Address.AddressUse.Work);
        }

        /// <summary>
        /// Maps an org location back into an Address, the reverse of AsOrgLocation. Empty town,
        /// county and postcode are normalised to null, and Text comes from the location's own
        /// AddressToString.
        /// </summary>
        public static Address CreateAddress(IOrgLocation location)
        {
            return new Address
            {
                Line = location.Lines,
                City = location.Town.EmptyStringToNull(),
                District = location.County.EmptyStringToNull(),
                PostalCode = location.Postcode.EmptyStringToNull(),
                Text = location.AddressToString(),
                Use = Address.AddressUse.Work,
            };
        }

        /// <summary>
        /// Line holds only the non-whitespace parts among house, street and locality, in that
        /// order, and is null when all three are blank. Text joins all six parts with ", " through
        /// Utils.SeparatedStrings.
        /// </summary>
        public static Address CreateAddress(
            string houseNameOrFlat,
            string street,
            string locality,
            string town,
            string county,
            string postcode,
            Address.AddressUse use)
        {
            var lines = new List<string>();
            // For example, a blank house, "High St" and a blank locality give Line = ["High St"].
            if (!string.IsNullOrWhiteSpace(houseNameOrFlat))
            {
                lines.Add(houseNameOrFlat);
            }
            if (!string.IsNullOrWhiteSpace(street))
            {
                lines.Add(street);
            }
            if (!string.IsNullOrWhiteSpace(locality))
            {
                lines.Add(locality);
            }
            if (lines.Count == 0)
            {
                lines = null;
            }

            return new Address
            {
                Use = use,
                Text = Utils.SeparatedStrings(", ", houseNameOrFlat, street, locality, town, county, postcode),
                Line = lines,
                City = town.EmptyStringToNull(),
                District = county.EmptyStringToNull(),
                PostalCode = postcode.EmptyStringToNull(),
            };
        }

        #endregion

        #region ContactPoint

        /// <summary>
        /// Null user gives null. Otherwise the work phone, email and fax go through
        /// CreateWorkTelecomList.
        /// </summary>
        public static List<ContactPoint> CreateTelecomList(IUser user)
        {
            if (user == null)
            {
                return null;
            }
            return CreateWorkTelecomList(user.Telephone, user.Email, user.Fax);
        }

        public static List<ContactPoint> CreateTelecomList(IOrganisation organisation)
        {
            if (organisation == null)
            {
                return null;
            }
            return CreateWorkTelecomList(organisation.Telephone, organisation.Email, organisation.Fax);
        }

        /// <summary>
        /// Adds phone, email and fax in that order, all with Work use, skipping blank values. It
        /// returns null when all three are blank.
        /// </summary>
        public static List<ContactPoint> CreateWorkTelecomList(string phone, string email, string fax)
        {
            var list = new List<ContactPoint>();
            list.AddPhone(phone, ContactPoint.ContactPointUse.Work);
            list.AddEmail(email, ContactPoint.ContactPointUse.Work);
            list.AddFax(fax, ContactPoint.ContactPointUse.Work);
            return list.Count == 0 ? null : list;
        }

        /// <summary>
        /// Home, work and mobile phones carry their own use; the email is added with no use set.
        /// The result is null when every value is blank.
        /// </summary>
        public static List<ContactPoint> CreateTelecomList(string home, string work, string mobile, string email)
        {
            var list = new List<ContactPoint>();
            list.AddPhone(home, ContactPoint.ContactPointUse.Home);
            list.AddPhone(work, ContactPoint.ContactPointUse.Work);
            list.AddPhone(mobile, ContactPoint.ContactPointUse.Mobile);
            list.AddEmail(email);
            return list.Count == 0 ? null : list;
        }

        private static void AddEmail(
            this ICollection<ContactPoint> contacts,
            string email,
            ContactPoint.ContactPointUse? use = null)
        {
            AddContactItem(contacts, email, ContactPoint.ContactPointSystem.Email, use);
        }

        private static void AddPhone(
            this ICollection<ContactPoint> contacts,
            string telephone,
            ContactPoint.ContactPointUse? use = null)
        {
            AddContactItem(contacts, telephone, ContactPoint.ContactPointSystem.Phone, use);
        }

        private static void AddFax(
            this ICollection<ContactPoint> contacts,
            string fax,
            ContactPoint.ContactPointUse? use = null)
        {
            AddContactItem(contacts, fax, ContactPoint.ContactPointSystem.Fax, use);
        }

        /// <summary>
        /// Whitespace-only values are skipped, so blank contact fields never create ContactPoints.
        /// </summary>
        private static void AddContactItem(
            ICollection<ContactPoint> contacts,
            string value,
            ContactPoint.ContactPointSystem system,
            ContactPoint.ContactPointUse? use)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            contacts.Add(new ContactPoint
            {
                System = system,
                Value = value,
                Use = use,
            });
        }

        #endregion

        /// <summary>
        /// Null for null or empty text, so an absent string leaves a Markdown property unset.
        /// </summary>
        public static Markdown AsMarkdown(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : new Markdown(value);
        }

        #region Appointment

        /// <summary>
        /// Without a type, the first participant is used. With a type, the first participant whose
        /// Type has a coding with that code is used, and the result is null when none matches. The
        /// id comes from GetIdentifier on the actor.
        /// </summary>
        public static string GetFirstIdentifier(this List<Appointment.ParticipantComponent> participantList, string participantType = null)
        {
            if (participantList == null || participantList.Count == 0)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(participantType))
            {
                var participant = participantList.Find(p => p.Type.HasCode(participantType));
                return participant == null ? null : participant.Actor.GetIdentifier();
            }
            return participantList[0].Actor.GetIdentifier();
        }

        private static bool HasCode(this IEnumerable<CodeableConcept> concepts, string code)
        {
            // Matches on Code alone; the coding system is not compared.
            return concepts.Any(codeableConcept => codeableConcept.Coding.Any(coding => coding?.Code == code));
        }

        /// <summary>
        /// Prefers a coding whose system equals the mapped preferred form of the scheme, and falls
        /// back to a coding that uses the scheme string unchanged.
        /// </summary>
        public static Coding FindPreferredScheme(this CodeableConcept codeableConcept, string scheme)
        {
            if (codeableConcept?.Coding == null)
            {
                return null;
            }
            return codeableConcept.Coding.Find(c => c.System == CodeScheme.PreferredFhirScheme(scheme))
                   ?? codeableConcept.Coding.Find(c => c.System == scheme);
        }

        #endregion

        #region ResourceReference

        /// <summary>
        /// Reads only the first reference; null or empty lists give null.
        /// </summary>
        public static string GetFirstIdentifier(this List<ResourceReference> referenceList)
        {
            return referenceList == null || referenceList.Count == 0 ? null : referenceList[0].GetIdentifier();
        }

        public static string GetIdentifier(this ResourceReference reference)
        {
            // An identifier value on the reference takes priority. Otherwise the text after the
            // last '/' of Reference is used, for example "Practitioner/abc" gives "abc".
            return reference == null ? null : reference.Identifier?.Value ?? reference.Reference?.SubstringAfter('/');
        }

        /// <summary>
        /// Returns the last segment after splitting, so "a/b/c" gives "c". Text with no delimiter
        /// gives null, not the whole string.
        /// </summary>
        private static string SubstringAfter(this string s, char delimeter)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            var split = s.Split(delimeter);
            return split.Length <= 1 ? null : split.Last();
        }

        /// <summary>
        /// Returns null for an attender ("ATND") with no id. Other participants without an id get a
        /// display-only actor, which is itself null when name is empty. With an id, the actor is an
        /// identifier reference. The status is always Accepted.
        /// </summary>
        public static Appointment.ParticipantComponent ToParticipant(
            string id,
            string name,
            string typeCode,
            string typeName)
        {
            if (string.IsNullOrEmpty(id) && typeCode == "ATND")
            {
                return null;
            }

            return new Appointment.ParticipantComponent
            {
                Type = CreateCodeableConceptList("http://hl7.org/fhir/v3/ParticipationType", typeCode, typeName),
                Actor = string.IsNullOrEmpty(id) ? SimpleResourceReference(name) : IdentifierAsResourceReference(id, name),
                Status = ParticipationStatus.Accepted,
            };
        }


        /// <summary>
        /// Null when identifier is empty; otherwise a one-item list holding the identifier
        /// reference.
        /// </summary>
        public static List<ResourceReference> IdentifierAsResourceReferenceList(string identifier, string display)
        {
            var resourceReference = IdentifierAsResourceReference(identifier, display);
            return resourceReference == null ? null : new List<ResourceReference> { resourceReference };
        }

        /// <summary>
        /// The identifier carries no system, only the value; display is optional.
        /// </summary>
        public static ResourceReference IdentifierAsResourceReference(this string identifier, string display = null)
        {
            return string.IsNullOrEmpty(identifier) ? null : new ResourceReference
            {
                Identifier = CreateBasicIdentifier(identifier),
                Display = display,
            };
        }

        /// <summary>
        /// The enum name in "G" format becomes the resource type, so Practitioner and "123" give
        /// "Practitioner/123". None, or an empty value, gives null.
        /// </summary>
        public static ResourceReference ResourceReference(
            FhirResourceReference name,
            string value,
            string display = null)
        {
            return name == FhirResourceReference.None ? null : ResourceReference(name.ToString("G"), value, display);
        }

        private static ResourceReference ResourceReference(string name, string value, string display = null)
        {
            return string.IsNullOrEmpty(value) ? null : CreateResourceReference($"{name}/{value}", display);
        }

        /// <summary>
        /// Builds a local "#id" reference to a contained resource, which GetContained resolves by
        /// removing the '#'. It returns null when the resource has no Id.
        /// </summary>
        public static ResourceReference AsContainedReference(this DomainResource resource)
        {
            return string.IsNullOrEmpty(resource?.Id) ? null : CreateResourceReference($"#{resource.Id}", null);
        }

        /// <summary>
        /// Links a contained observation as a has-member relation; null when the observation has no
        /// Id to reference.
        /// </summary>
        public static Observation.RelatedComponent AsRelatedContainedMember(this Observation observation)
        {
            var reference = observation.AsContainedReference();
            return reference == null
                ? null
                : new Observation.RelatedComponent
                {
                    Type = Observation.ObservationRelationshipType.HasMember,
                    Target = reference,
                };
        }

        private static ResourceReference CreateResourceReference(string reference, string display)
        {
            return string.IsNullOrEmpty(reference) ? null : new ResourceReference
            {
                Reference = reference,
                Display = display,
            };
        }

        /// <summary>
        /// A reference carrying only display text; null when the text is empty.
        /// </summary>
        public static ResourceReference SimpleResourceReference(string display)
        {
            return string.IsNullOrEmpty(display) ? null : new ResourceReference
            {
                Display = display,
            };
        }

        public static List<ResourceReference> SimpleResourceReferenceAsList(string display)
        {
            var reference = SimpleResourceReference(display);
            return reference == null ? null : new List<ResourceReference> { reference };
        }

        #endregion

        #region Person

        /// <summary>
        /// Only the first character matters, compared case-insensitively. For example, "male" gives
        /// Male, "F" gives Female and "I" gives Other, while empty or any other text gives Unknown.
        /// </summary>
        public static AdministrativeGender CreateGender(string gender)
        {
            switch (string.IsNullOrEmpty(gender) ? string.Empty : gender.Substring(0, 1).ToUpperInvariant())
            {
                case "M":
                    return AdministrativeGender.Male;
                case "F":
                    return AdministrativeGender.Female;
                case "I":
                    return AdministrativeGender.Other;
                default:
                    return AdministrativeGender.Unknown;
            }
        }

        #endregion

        #region Deflation

        /// <summary>
        /// DateTime.MinValue is treated as "no date" and yields null.
        /// </summary>
        public static FhirDateTime ToFhirDateTime(this DateTime dateTime)
        {
            return dateTime == DateTime.MinValue ? null : new FhirDateTime(dateTime);
        }

        #endregion

        #region Bundle

        /// <summary>
        /// Null organization gives null; otherwise its identifiers, Id and Name feed the list
        /// overload.
        /// </summary>
        public static ResourceReference OrganisationReference(this Organization organization)
        {
            return organization == null
                ? null
                : organization.Identifier.OrganisationReference(organization.Id, organization.Name);
        }

        /// <summary>
        /// The organisation code is taken from the ods scheme first, then from the data-dictionary
        /// scheme. It is always written back under OrganisationIdentifierScheme. The Reference uses
        /// the resource Id, so it can differ from the code, and Identifier is null when neither
        /// scheme has a value.
        /// </summary>
        public static ResourceReference OrganisationReference(this List<Identifier> identifiers, string id, string name)
        {
            var value = identifiers.GetValue(OrganisationIdentifierScheme)
                        ?? identifiers.GetValue("http://www.datadictionary.nhs.uk/data_dictionary/attributes/o/org/organisation_code_de.asp");
            return new ResourceReference
            {
                Reference = $"{FhirResourceReference.Organization}/{id}",
                Identifier = CreateIdentifier(OrganisationIdentifierScheme, value, null),
                Display = name,
            };
        }

        /// <summary>
        /// Value of the first identifier whose System matches exactly; null for a null list or when
        /// there is no match.
        /// </summary>
        public static string GetValue(this IEnumerable<Identifier> identifiers, string system)
        {
            return identifiers == null ? null : identifiers.Where(identifier => identifier.System == system)
                .Select(identifier => identifier.Value).FirstOrDefault();
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Shared by ToBundle and ToResource, so one parser instance serves every parse call.
        /// </summary>
        private static readonly FhirJsonParser Parser = new FhirJsonParser();

        /// <summary>
        /// A MinValue date is skipped, in keeping with the sentinel used by ToFhirDateTime.
        /// </summary>
        public static void TryAddExtension(this IExtendable extendable, string url, DateTime value)
        {
            if (value == DateTime.MinValue)
            {
                return;
            }
            TryAddExtension(extendable, url, new FhirDateTime(value));
        }

        public static void TryAddExtension(this IExtendable extendable, string url, int? value, bool allowZero = false)
        {
            // A null or negative value is dropped, and so is zero unless allowZero is set.
            if (value == null || value < 0)
            {
                return;
            }
            if (value == 0 && !allowZero)
            {
                return;
            }
            // The value is written as a PositiveInt, including zero when allowZero permits it.
            TryAddExtension(extendable, url, new PositiveInt(value));
        }

        /// <summary>
        /// Empty strings are skipped; otherwise the value is added as a FhirString.
        /// </summary>
        public static void TryAddExtension(this IExtendable extendable, string url, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            TryAddExtension(extendable, url, new FhirString(value));
        }

        /// <summary>
        /// Same empty-string rule, but the value is stored as a FHIR Code.
        /// </summary>
        public static void TryAddExtensionAsCode(this IExtendable extendable, string url, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            TryAddExtension(extendable, url, new Code(value));
        }

        /// <summary>
        /// Skipped when code is empty, so an extension is only added with a coded value.
        /// </summary>
        public static void TryAddExtensionAsCodeableConcept(
            this IExtendable extendable,
            string url,
            string scheme,
            string code,
            string display)
        {
            if (string.IsNullOrEmpty(code))
            {
                return;
            }
            TryAddExtension(extendable, url, CreateCodeableConcept(scheme, code, display));
        }

        /// <summary>
        /// The single sink for every TryAdd overload: a null target or a null value adds nothing.
        /// </summary>
        public static void TryAddExtension(this IExtendable extendable, string url, Element value)
        {
            if (extendable == null || value == null)
            {
                return;
            }
            extendable.AddExtension(url, value);
        }

        /// <summary>
        /// A wrapper extension is attached only if at least one sub-extension was added to it. This
        /// is how the CareConnect helpers below drop a wrapper left empty by skipped values.
        /// </summary>
        public static void TryAddExtensionWithExtensions(this IExtendable extendable, Extension extension)
        {
            if (extension == null || extension.Extension.Count == 0)
            {
                return;
            }
            extendable.Extension.Add(extension);
        }

        #endregion

        #region Time

        /// <summary>
        /// A null period gives an empty string. Otherwise DateUtils formats the end or start with
        /// the given format.
        /// </summary>
        public static string ToDateOrDateTimeString(this Period period, string format)
        {
            return period == null ? string.Empty : DateUtils.FhirEndOrStartToFormattedDateOrDateTime(period.Start, period.End, format);
        }

        public static Period CreatePeriodFromDefaultDateFormat(string startDate, string startTime, string endTime)
        {
            if (string.IsNullOrEmpty(startDate))
            {
                return null;
            }

            // Both ends share startDate, so the period lies within that one day and differs only
            // by the time strings.
            var start = DateUtils.DefaultDateTimeStringToDateTime(startDate, startTime);
            var end = DateUtils.DefaultDateTimeStringToDateTime(startDate, endTime);

            // The period is dropped only when both times fail to parse. If just one fails, the
            // period leaves that side out.
            return start == DateTime.MinValue && end == DateTime.MinValue ? null : new Period(start == DateTime.MinValue ? null : new FhirDateTime(start), end == DateTime.MinValue ? null : new FhirDateTime(end));
        }

        /// <summary>
        /// Both dates are converted independently, and the period is null only when neither
        /// converts.
        /// </summary>
        public static Period CreatePeriodFromDefaultDateFormat(string startDate, string endDate)
        {
            var start = DateUtils.ConvertDefaultDateToFhirDate(startDate);
            var end = DateUtils.ConvertDefaultDateToFhirDate(endDate);

            return start == null && end == null ? null : new Period
            {
                Start = start,
                End = end,
            };
        }

        public static Period CreatePeriodFromDefaultDateFormat(string date, bool isStart = false)
        {
            return CreatePeriod(DateUtils.ConvertDefaultDateToFhirDate(date), isStart);
        }

        public static Period CreatePeriodFromDefaultLongDateFormat(string date, bool isStart = false)
        {
            return CreatePeriod(DateUtils.ConvertLongDateTimeToFhirDate(date), isStart);
        }

        /// <summary>
        /// Sets exactly one side, Start or End, chosen by isStart; the other side stays unset.
        /// </summary>
        public static Period CreatePeriod(string fhirDate, bool isStart)
        {
            return isStart ? new Period { Start = fhirDate } : new Period { End = fhirDate };
        }

        /// <summary>
        /// Empty strings are normalised to null so that a blank side is omitted. The period itself
        /// is null when both sides are blank.
        /// </summary>
        public static Period CreatePeriod(string fhirStart, string fhirEnd)
        {
            if (string.IsNullOrEmpty(fhirStart))
            {
                fhirStart = null;
            }
            if (string.IsNullOrEmpty(fhirEnd))
            {
                fhirEnd = null;
            }

            return fhirStart == null && fhirEnd == null ? null : new Period { Start = fhirStart, End = fhirEnd };
        }

        #endregion

        #region Serialisation

        /// <summary>
        /// Serialises through the library's static JSON serializer.
        /// </summary>
        public static string ToJson(this Resource resource)
        {
            return FhirSerializer.SerializeResourceToJson(resource);
        }

        /// <summary>
        /// Blank or whitespace JSON gives an empty collection bundle instead of a parse failure;
        /// any other text goes to the shared parser.
        /// </summary>
        public static Bundle ToBundle(this string json)
        {
            return string.IsNullOrWhiteSpace(json) ? EmptyBundle() : Parser.Parse<Bundle>(json);
        }

        /// <summary>
        /// Keeps only entries whose resource is a DomainResource; null is returned when the bundle
        /// or its Entry list is null.
        /// </summary>
        public static List<DomainResource> ToResourceList(this Bundle bundle)
        {
            return bundle?.Entry?.Select(e => e.Resource as DomainResource).Where(r => r != null).ToList();
        }

        /// <summary>
        /// No blank check here, unlike ToBundle; the text goes straight to the parser.
        /// </summary>
        public static DomainResource ToResource(this string json)
        {
            return Parser.Parse<DomainResource>(json);
        }

        /// <summary>
        /// Meta is set only when Utils.GetProfiles gives a non-empty profile list; the bundle type
        /// is always Collection.
        /// </summary>
        public static Bundle EmptyBundle(string profileName = null)
        {
            var profiles = Common.Utils.GetProfiles(profileName);

            var meta = profiles.IsNullOrEmpty() ? null : new Meta { Profile = profiles };

            return new Bundle
            {
                Type = Bundle.BundleType.Collection,
                Meta = meta,
            };
        }

        #endregion

        #region Times

        /// <summary>
        /// Whole minutes, with the fraction cut off by the int cast. For example, 90.9 minutes
        /// gives 90, an end before the start gives a negative value, and a missing end gives 0.
        /// </summary>
        public static int Duration(DateTimeOffset? start, DateTimeOffset? end)
        {
            return !start.HasValue || !end.HasValue ? 0 : (int)(end.Value - start.Value).TotalMinutes;
        }

        /// <summary>
        /// A missing offset gives DateTime.MinValue, the sentinel the other date helpers treat as
        /// "no date". A present one is converted to the local time zone.
        /// </summary>
        public static DateTime ToLocal(this DateTimeOffset? dateTimeOffset)
        {
            return !dateTimeOffset.HasValue ? DateTime.MinValue : dateTimeOffset.GetValueOrDefault().LocalDateTime;
        }

        #endregion

        /// <summary>
        /// Needs a system and a non-empty code. The schemes are compared through
        /// CodeScheme.MatchesScheme, and the code must match exactly.
        /// </summary>
        public static bool MatchesCode(this Coding coding, string system, string code)
        {
            return IsValidCode(coding) && CodeScheme.MatchesScheme(coding.System, system) && coding.Code == code;
        }

        public static bool MatchesCode(this Coding coding, string system, List<string> codes)
        {
            return IsValidCode(coding) && CodeScheme.MatchesScheme(coding.System, system) && codes.Contains(coding.Code);
        }

        /// <summary>
        /// Prefix match on the code, so a coding with code "12345" matches the code "123".
        /// </summary>
        public static bool StartsWithCode(this Coding coding, string system, string code)
        {
            return IsValidCode(coding) && CodeScheme.MatchesScheme(coding.System, system) && coding.Code.StartsWith(code);
        }

        private static bool IsValidCode(Coding coding)
        {
            return coding?.System != null && !string.IsNullOrEmpty(coding.Code);
        }

        /// <summary>
        /// Throws ArgumentException naming the entry id when no coding in the scheme is found, so
        /// callers get either a coding or an exception.
        /// </summary>
        public static Coding GetCodeForScheme(this CodeableConcept codeableConcept, string scheme, string id)
        {
            var coding = codeableConcept.FindPreferredScheme(scheme);

            if (coding == null)
            {
                throw new ArgumentException($"Entry {id} is not coded as {scheme}");
            }

            return coding;
        }

        #region Organisation

        /// <summary>
        /// Code comes from the first identifier. Phone, email and fax are read only from contacts
        /// with Work use, so a Home phone is ignored. The address parts are copied one by one.
        /// </summary>
        public static OrgLocation AsOrgLocation(this Location location)
        {
            if (location == null)
            {
                return null;
            }
            return new OrgLocation
            {
                Id = location.Id,
                Code = location.Identifier?.FirstOrDefault()?.Value,
                Name = location.Name,
                Description = location.Description,
                Telephone = location.Telecom.GetContact(ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Work),
                Email = location.Telecom.GetContact(ContactPoint.ContactPointSystem.Email, ContactPoint.ContactPointUse.Work),
                Fax = location.Telecom.GetContact(ContactPoint.ContactPointSystem.Fax, ContactPoint.ContactPointUse.Work),
                Lines = location.Address?.Line?.ToArray(),
                Town = location.Address?.City,
                County = location.Address?.District,
                Postcode = location.Address?.PostalCode,
            };
        }

        /// <summary>
        /// First contact that matches both system and use; null when the list is null or nothing
        /// matches.
        /// </summary>
        private static string GetContact(this IEnumerable<ContactPoint> contacts, ContactPoint.ContactPointSystem system,
            ContactPoint.ContactPointUse use)
        {
            return contacts?.Where(c => c.System == system)
                .Where(c => c.Use == use)
                .Select(c => c.Value)
                .FirstOrDefault();
        }

        #endregion

        /// <summary>
        /// First contained resource of type T in list order; null for a null resource or a null
        /// Contained list.
        /// </summary>
        public static T GetFirstContainedOfType<T>(this DomainResource resource) where T : Resource
        {
            if (resource == null)
            {
                return null;
            }
            var resourceContained = resource.Contained;
            return resourceContained == null
                ? null
                : resourceContained.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Empty URL gives null, so the resource then carries no Meta.
        /// </summary>
        public static Meta MetaProfile(string profileUrl)
        {
            return string.IsNullOrEmpty(profileUrl) ? null : new Meta { Profile = new[] { profileUrl } };
        }

        #region Contained

        /// <summary>
        /// Appends a suffix to the existing Id, for example "med" and "-1" give "med-1". A null
        /// resource or an empty suffix leaves the Id unchanged.
        /// </summary>
        public static void AppendId(this Resource resource, string addition)
        {
            if (string.IsNullOrEmpty(addition) || resource == null)
            {
                return;
            }
            resource.Id += addition;
        }

        /// <summary>
        /// The allergy-type extension written by AddAllergyType decides first: any display other
        /// than "Non drug allergy" counts as drug. Without that extension, only the first reaction
        /// is examined, and no reactions means not a drug allergy.
        /// </summary>
        public static bool IsDrugAllergy(this AllergyIntolerance allergy)
        {
            if (allergy == null)
            {
                return false;
            }

            var extension = allergy.GetCodingExtension("http://fhir.mireto.com/allergyType");
            if (extension != null)
            {
                return extension.Display != "Non drug allergy";
            }

            if (allergy.Reaction.IsNullOrEmpty())
            {
                return false;
            }

            // Matches the text produced by DrugAllergyConcept.
            if (allergy.Reaction[0].Manifestation?.FirstOrDefault()?.Text == "Drug allergy")
            {
                return true;
            }

            // A first reaction that names a substance also counts as a drug allergy.
            return allergy.Reaction[0].Substance != null;
        }

        #endregion

        #region Validate

        /// <summary>
        /// Wraps any validation failure in an InvalidOperationException whose message names the
        /// context, resource type and Id, and keeps the original exception as the inner one.
        /// </summary>
        public static void Validate(this Resource resource, string context = "Resource")
        {
            try
            {
                DotNetAttributeValidation.Validate(resource, true, null);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"{context} failed validation for {resource?.ResourceType} {resource?.Id}",
                    exception);
            }
        }

        #endregion

        #region CareConnect

        /// <summary>
        /// Builds a registration wrapper extension with up to four sub-extensions. The period is
        /// set from fhirDate as a start only, the type is coded from careConnectType with its
        /// display taken from the table, and status and patient type are passed through. The
        /// wrapper is dropped when every part is null.
        /// </summary>
        public static void AddCareConnectRegistrationExtension(
            this IExtendable extendable,
            string fhirDate,
            string careConnectType,
            CodeableConcept status,
            CodeableConcept patientType)
        {
            var codeableConcept = string.IsNullOrEmpty(careConnectType) ? null : CreateCodeableConcept(
                "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-RegistrationType-1",
                careConnectType,
                CareConnectRegistrationTypes.GetValueOrNull(careConnectType));
            // Sub-extensions are added to this wrapper first, then the wrapper is attached to the
            // target, so the non-empty check in TryAddExtensionWithExtensions sees the final set.
            var extension = new Extension
            {
                Url = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-RegistrationDetails-1",
            };
            extension.TryAddExtension("registrationPeriod", PeriodFromDate(fhirDate));
            extension.TryAddExtension("registrationType", codeableConcept);
            extension.TryAddExtension("currentPatientType", patientType);
            extension.TryAddExtension("currentRegistrationStatus", status);
            extendable.TryAddExtensionWithExtensions(extension);
        }

        /// <summary>
        /// A start-only period; an empty date gives null, so the registrationPeriod sub-extension
        /// is skipped.
        /// </summary>
        private static Period PeriodFromDate(string fhirDate)
        {
            return string.IsNullOrEmpty(fhirDate) ? null : CreatePeriod(fhirDate, true);
        }

        /// <summary>
        /// Repeat counts are added as positive integers, and the review date is added as the
        /// authorisation expiry date.
        /// </summary>
        public static void AddCareConnectRepeatInfoExtension(
            this IExtendable extendable,
            int? allowed,
            int? issued,
            DateTime reviewDate)
        {
            var extension = new Extension
            {
                Url = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-MedicationRepeatInformation-1",
            };
            extension.TryAddExtension("numberOfRepeatPrescriptionsAllowed", allowed);
            extension.TryAddExtension("numberOfRepeatPrescriptionsIssued", issued);
            extension.TryAddExtension("authorisationExpiryDate", reviewDate);
            // Repeat counts that are null, zero or below are skipped, as is a MinValue review date;
            // if all are skipped, nothing is attached.
            extendable.TryAddExtensionWithExtensions(extension);
        }

        /// <summary>
        /// Plan intents, and a null request, are skipped. An Order intent gives "acute", and every
        /// other intent gives "repeat".
        /// </summary>
        public static void AddPrescriptionTypeExtension(this MedicationRequest medicationRequest)
        {
            if (medicationRequest == null ||
                medicationRequest.Intent == MedicationRequest.MedicationRequestIntent.Plan)
            {
                return;
            }

            var prescriptionType = medicationRequest.Intent == MedicationRequest.MedicationRequestIntent.Order ? "acute" : "repeat";
            medicationRequest.TryAddExtensionAsCodeableConcept(
                "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-PrescriptionType-1",
                "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-PrescriptionType-1",
                prescriptionType,
                prescriptionType.First().ToString().ToUpper() + prescriptionType.Substring(1));
        }

        #endregion

        /// <summary>
        /// Only a true flag produces a concept, coded "A" with display "Abnormal"; false gives
        /// null.
        /// </summary>
        public static CodeableConcept ToAbnormalCode(this bool abnormal)
        {
            return abnormal ? CreateCodeableConcept("http://hl7.org/fhir/v2/0078", "A", "Abnormal") : null;
        }

        #region Allergy

        /// <summary>
        /// Writes the allergy-type coding that IsDrugAllergy reads back. IsDrugAllergy tests the
        /// Display text, not the "1"/"0" code.
        /// </summary>
        public static void AddAllergyType(this IExtendable extendable, bool isDrugAllergy)
        {
            if (extendable == null)
            {
                return;
            }
            var meaning = isDrugAllergy ? "Drug allergy" : "Non drug allergy";

            var coding = new Coding
            {
                System = "http://fhir.mireto.com/allergyType",
                Code = isDrugAllergy ? "1" : "0",
                Display = meaning,
            };

            extendable.AddExtension("http://fhir.mireto.com/allergyType", coding);
        }

        /// <summary>
        /// The reference has the form "Encounter/{id}"; an empty id gives a null reference, so no
        /// extension is added.
        /// </summary>
        public static void AddAssociatedEncounter(this IExtendable extendable, string encounterId)
        {
            if (extendable == null)
            {
                return;
            }

            extendable.TryAddExtension("http://hl7.org/fhir/StructureDefinition/encounter-associatedEncounter", ResourceReference(FhirResourceReference.Encounter, encounterId));
        }

        #endregion

        /// <summary>
        /// Returns text stored in the "asText" extension when present; otherwise the value and unit
        /// joined by a space.
        /// </summary>
        public static string AsString(this SimpleQuantity quantity)
        {
            if (quantity == null)
            {
                return null;
            }

            var value = quantity.GetStringExtension("http://fhir.mireto.com/asText");
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return string.Join(" ", quantity.Value, quantity.Unit);
        }

        /// <summary>
        /// Scans backwards for the last digit and splits the string there. For example, "2.5 mg"
        /// splits into "2.5" and " mg", and "10mg" into "10" and "mg". A string with no digit
        /// becomes the unit alone.
        /// </summary>
        public static SimpleQuantity ToSimpleQuanity(this string quantity)
        {
            if (string.IsNullOrWhiteSpace(quantity))
            {
                return null;
            }

            quantity = quantity.Trim();
            for (var valueLength = quantity.Length - 1; valueLength >= 0; valueLength--)
            {
                if (char.IsDigit(quantity[valueLength]))
                {
                    return CreateSimpleQuantity(quantity, valueLength + 1);
                }
            }

            return new SimpleQuantity
            {
                Unit = quantity,
            };
        }

        /// <summary>
        /// valueLength counts the characters up to and including the last digit; the rest becomes
        /// the unit.
        /// </summary>
        private static SimpleQuantity CreateSimpleQuantity(string quantity, int valueLength)
        {
            var unitLength = quantity.Length - valueLength;

            var value = quantity.Substring(0, valueLength);
            var unit = quantity.Substring(valueLength, unitLength);

            decimal result;
            // The parse result is ignored; a failed parse leaves zero, which the next check
            // handles.
            decimal.TryParse(value, out result);

            // An unparsable or zero value keeps the whole trimmed text as the unit. For example,
            // "about 5 tablets" and "0 mg" are both stored as unit text with no value.
            if (result == decimal.Zero)
            {
                return new SimpleQuantity
                {
                    Unit = quantity,
                };
            }

            return new SimpleQuantity
            {
                Value = result,
                Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(),
            };
        }

        /// <summary>
        /// Null observation or component is ignored.
        /// </summary>
        public static void AddComponent(this Observation observation, Observation.ComponentComponent component)
        {
            if (observation == null || component == null)
            {
                return;
            }
            observation.Component.Add(component);
        }

        /// <summary>
        /// Copies code, value and interpretation into a component, and uses the observation Id as
        /// the component's ElementId.
        /// </summary>
        public static Observation.ComponentComponent ToObservationComponent(this Observation observation)
        {
            return new Observation.ComponentComponent
            {
                ElementId = observation.Id,
                Code = observation.Code,
                Value = observation.Value,
                Interpretation = observation.Interpretation,
            };
        }

        /// <summary>
        /// Allowed types are the listed clinical resources, plus DocumentReference only when
        /// allowDocuments is set. Encounter is added by CheckConsultationList. At most one
        /// DocumentReference may appear, and the single Encounter is returned.
        /// </summary>
        public static Encounter CheckEntriesAndGetEncounter(
            this List<DomainResource> resources,
            bool allowDocuments = false)
        {
            var allowedTypes = new List<Type>
            {
                typeof(Condition),
                typeof(MedicationRequest),
                typeof(Observation),
                typeof(AllergyIntolerance),
                typeof(Immunization),
            };

            if (allowDocuments)
            {
                allowedTypes.Add(typeof(DocumentReference));
            }

            // Types are compared by exact runtime type, so a subclass of an allowed type would not
            // count as allowed.
            resources.CheckConsultationList(allowedTypes);

            if (resources.Count(Utils.IsExactType<DocumentReference>) > 1)
            {
                throw new ArgumentException("Posting does not support a bundle containing multiple DocumentReference resources");
            }

            // Null when no Encounter is present, as in an empty list. CheckConsultationList has
            // already required exactly one Encounter for a non-empty list, so in that case this
            // finds it.
            var encounter = resources.FirstOrDefault(Utils.IsExactType<Encounter>) as Encounter;

            // Also reached for an empty list, because CheckConsultationList returns early and no
            // Encounter is found, so an empty list throws here.
            if (encounter == null)
            {
                throw new ArgumentException("Encounter resource not found");
            }

            return encounter;
        }

        /// <summary>
        /// True for any non-null resource that is not exactly an Encounter, so it can serve as a
        /// filter that keeps everything except the encounter.
        /// </summary>
        public static bool RemoveEncounters(this Resource resource)
        {
            return resource != null && resource.GetType() != typeof(Encounter);
        }

        /// <summary>
        /// Empty or null input passes without checks. Otherwise the list needs exactly one
        /// Encounter, and it is checked before the disallowed types. For example, [Encounter,
        /// Condition, Procedure] fails with "Procedure" named in the message.
        /// </summary>
        public static void CheckConsultationList(this List<DomainResource> resources, List<Type> allowedTypes)
        {
            if (resources == null || resources.Count == 0)
            {
                return;
            }

            // Adds Encounter to the caller's own list object, so the caller sees the change after
            // this returns.
            if (!allowedTypes.Contains(typeof(Encounter)))
            {
                allowedTypes.Add(typeof(Encounter));
            }

            var types = resources.Select(resource => resource.GetType()).ToArray();
            if (types.Count(entryType => entryType == typeof(Encounter)) != 1)
            {
                throw new ArgumentException("Posting a consultation bundle requires exactly one Encounter resource");
            }

            // Distinct names, comma-joined, so the error lists each disallowed type once.
            var disallowedTypes = string.Join(", ", types.Distinct().Where(entryType => !allowedTypes.Contains(entryType))
                .Select(entryType => entryType.Name));

            if (!string.IsNullOrEmpty(disallowedTypes))
            {
                throw new ArgumentException($"Posting does not support a bundle containing {disallowedTypes} entries");
            }
        }
        


        #region CodeableConcept

        /// <summary>
        /// Text wins when present. An uncoded concept gives null. Otherwise the preferred coding's
        /// display is used, falling back to the first coding's display.
        /// </summary>
        public static string DisplayValue(this CodeableConcept codeableConcept, Coding preferredCoding = null)
        {
            if (!string.IsNullOrEmpty(codeableConcept?.Text))
            {
                return codeableConcept.Text;
            }
            return codeableConcept.IsNotCoded() ? null : preferredCoding?.Display ?? codeableConcept?.Coding?[0]?.Display;
        }

        /// <summary>
        /// Uses only the first concept; a null list or null first item gives null, because
        /// DisplayValue tolerates a null concept.
        /// </summary>
        public static string FirstDisplayValue(this List<CodeableConcept> list)
        {
            return list?.FirstOrDefault().DisplayValue();
        }

        /// <summary>
        /// Throws when the concept is null or has no codings.
        /// </summary>
        public static void CheckIsCoded(this CodeableConcept codeableConcept)
        {
            if (codeableConcept.IsNotCoded())
            {
                throw new ArgumentException("Entry is not coded");
            }
        }

        public static bool IsNotCoded(this CodeableConcept codeableConcept)
        {
            return codeableConcept?.Coding == null || codeableConcept.Coding.Count == 0;
        }

        #endregion

        /// <summary>
        /// Returns false with both outputs null when there is no quantity or no Value. Otherwise
        /// the value and unit are copied out.
        /// </summary>
        public static bool TryGetValue(this Quantity quantity, out decimal? value, out string unit)
        {
            if (quantity == null || !quantity.Value.HasValue)
            {
                value = null;
                unit = null;
                return false;
            }

            value = quantity.Value;
            unit = quantity.Unit;
            return value.HasValue;
        }

        /// <summary>
        /// Returns the Condition only when the bundle has exactly one entry and that entry is a
        /// Condition; anything else gives null.
        /// </summary>
        public static Condition GetSingleCondition(this Bundle bundle)
        {
            return bundle.Entry.Count == 1 ? bundle.Entry[0].Resource as Condition : null;
        }

        /// <summary>
        /// True when the first content attachment has no data or empty data; only the first content
        /// item is inspected.
        /// </summary>
        public static bool Invalid(this DocumentReference document)
        {
            var content = document?.Content?.FirstOrDefault()?.Attachment?.Data;
            return content == null || content.Length == 0;
        }

        /// <summary>
        /// The NHS-number identifier is tagged with verification status "01" before it is added. A
        /// null identifier is handled by the null check in TryAddExtension, and AddIdentifier then
        /// skips it. The result puts the NHS number before the local id, or is null when both are
        /// empty.
        /// </summary>
        public static List<Identifier> CreatePatientIdentifiers(string nhsNo, string id, string idScheme)
        {
            var list = new List<Identifier>();

            var nhsNoIdentifier = CreateIdentifier("https://fhir.nhs.uk/Id/nhs-number", nhsNo, null);
            nhsNoIdentifier.TryAddExtensionAsCodeableConcept(
                "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-NHSNumberVerificationStatus-1",
                "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-NHSNumberVerificationStatus-1",
                "01",
                "Number present and verified");

            list.AddIdentifier(nhsNoIdentifier);
            list.AddIdentifier(CreateIdentifier(idScheme, id, null));
            return list.Count == 0 ? null : list;
        }

        /// <summary>
        /// Skips null identifiers, so empty values do not create entries.
        /// </summary>
        private static void AddIdentifier(this ICollection<Identifier> list, Identifier identifier)
        {
            if (identifier == null)
            {
                return;
            }

            list.Add(identifier);
        }

        /// <summary>
        /// One trimmed annotation with the given id. Whitespace-only text still yields an
        /// annotation, with empty text after trimming.
        /// </summary>
        public static List<Annotation> AsAnnotationList(this string text, string id)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return new List<Annotation> { new Annotation { ElementId = id, Text = text.Trim() } };
        }

        /// <summary>
        /// Each line becomes an annotation whose ElementId is its zero-based position, "0", "1" and
        /// so on. Null lines become empty text, and no lines gives null.
        /// </summary>
        public static List<Annotation> AsAnnotationList(this IEnumerable<string> lines, bool noTrim = false)
        {
            if (lines == null)
            {
                return null;
            }
            var list = new List<Annotation>(lines.Select((text, index) => CreateAnnotation(text, index, noTrim)));
            return list.Count == 0 ? null : list;
        }

        private static Annotation CreateAnnotation(string text, int index, bool noTrim)
        {
            if (text == null)
            {
                text = string.Empty;
            }
            return new Annotation { ElementId = index.ToString(), Text = noTrim ? text : text.Trim() };
        }

        /// <summary>
        /// Ignores a null list or empty text; the text is trimmed before it is stored.
        /// </summary>
        public static void AddAnnotation(this List<Annotation> list, string id, string text)
        {
            if (list == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            list.Add(new Annotation { ElementId = id, Text = text.Trim() });
        }

        /// <summary>
        /// Joins the annotation texts with the separator, which defaults to Environment.NewLine.
        /// Null annotations or texts contribute an empty string, and a null or empty list gives
        /// null.
        /// </summary>
        public static string AsText(this List<Annotation> list, string separator = null)
        {
            if (separator == null)
            {
                separator = Environment.NewLine;
            }

            if (list == null || list.Count == 0)
            {
                return null;
            }

            var values = list.Select(GetText);
            return string.Join(separator, values);
        }

        private static string GetText(Annotation annotation)
        {
            return annotation?.Text ?? string.Empty;
        }

        /// <summary>
        /// Spaces are removed before matching, so "&lt; =" is read as "&lt;=". Anything else, such
        /// as "=" or "&lt;&gt;", gives null.
        /// </summary>
        public static Quantity.QuantityComparator? ToQuantityComparator(this string op)
        {
            if (string.IsNullOrEmpty(op))
            {
                return null;
            }
            switch (op.Trim().Replace(" ", string.Empty))
            {
                case "<":
                    return Quantity.QuantityComparator.LessThan;
                case "<=":
                    return Quantity.QuantityComparator.LessOrEqual;
                case ">=":
                    return Quantity.QuantityComparator.GreaterOrEqual;
                case ">":
                    return Quantity.QuantityComparator.GreaterThan;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The concept becomes the Medication code; the Id defaults to "1" and the profile Meta is
        /// set.
        /// </summary>
        public static Medication ToMedication(this CodeableConcept codeableConcept, string id = "1")
        {
            return codeableConcept == null ? null : new Medication
            {
                Meta = MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Medication-1"),
                Id = id,
                Code = codeableConcept,
            };
        }

        /// <summary>
        /// An inline CodeableConcept medication is returned as is. Otherwise the medication
        /// reference, such as "#1", is looked up among the request's contained Medications and that
        /// code is returned.
        /// </summary>
        public static CodeableConcept ContainedMedication(this MedicationRequest prescription)
        {
            var concept = prescription.Medication as CodeableConcept;
            if (concept != null)
            {
                return concept;
            }

            var reference = (prescription.Medication as ResourceReference)?.Reference;
            return prescription.GetContained<Medication>(reference)?.Code;
        }

        /// <summary>
        /// A leading '#' is removed, so both "#1" and "1" find the contained resource with Id "1".
        /// The match also requires type T, and missing input or no contained resources gives null.
        /// </summary>
        public static T GetContained<T>(this DomainResource resource, string id) where T : Resource
        {
            if (resource == null || string.IsNullOrEmpty(id) || resource.Contained.IsNullOrEmpty())
            {
                return null;
            }
            if (id.StartsWith("#"))
            {
                id = id.Substring(1);
            }
            return resource.Contained.Find(c => c.ResourceMatchesId<T>(id)) as T;
        }

        private static bool ResourceMatchesId<T>(this Resource resource, string id)
        {
            return resource is T && resource.Id == id;
        }

        /// <summary>
        /// Wraps a user reference as the request's agent; null in gives null out.
        /// </summary>
        public static MedicationRequest.RequesterComponent AsRequesterComponent(this ResourceReference userReference)
        {
            return userReference == null ? null : new MedicationRequest.RequesterComponent
            {
                Agent = userReference,
            };
        }

        /// <summary>
        /// Same rule as the SimpleQuantity overload, but with a caller-chosen text extension URL.
        /// </summary>
        public static string AsString(this Quantity quantity, string textExtension)
        {
            if (quantity == null)
            {
                return null;
            }

            var value = quantity.GetStringExtension(textExtension);
            return string.IsNullOrEmpty(value) ? string.Join(" ", quantity.Value, quantity.Unit) : value;
        }

        /// <summary>
        /// Null value gives null; otherwise the units are copied as given.
        /// </summary>
        public static SimpleQuantity ToSimpleQuanity(this decimal? value, string units = null)
        {
            return value == null ? null : new SimpleQuantity
            {
                Value = value,
                Unit = units,
            };
        }

        /// <summary>
        /// Indexes the bundle's practitioners by Id, then fills in the display of each encounter's
        /// first participant from the matching practitioner's first name Text. Duplicate
        /// practitioner Ids make ToDictionary throw.
        /// </summary>
        public static void AddPractitionerNameToEncounter(this List<Bundle.EntryComponent> entries)
        {
            var practitioners = entries
                .Where(e => e?.Resource is Practitioner)
                .Select(e => e.Resource as Practitioner)
                .ToDictionary(r => r.Id);
            var encounters = entries.Where(e => e?.Resource is Encounter).Select(e => e.Resource as Encounter);

            foreach (var encounter in encounters)
            {
                if (encounter.Participant == null || encounter.Participant.Count == 0)
                {
                    continue;
                }

                // GP Connect specification recommends a single participant in an encounter
                var encounterParticipant = encounter.Participant[0].Individual?.GetIdentifier();

                // The participant id comes from GetIdentifier, so a reference "Practitioner/abc"
                // is matched against the practitioner Id "abc".
                if (!string.IsNullOrEmpty(encounterParticipant)
                    && practitioners.ContainsKey(encounterParticipant))
                {
                    encounter.Participant[0].Individual.Display =
                        practitioners[encounterParticipant].Name?.FirstOrDefault()?.Text;
                }
            }
        }

    }
}
