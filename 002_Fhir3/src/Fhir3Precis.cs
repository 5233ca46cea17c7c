/*
 * Builds a summary ("precis") of a FHIR STU3 bundle and returns it either as plain text or as a
 * PDF. ApplyOperation is the entry point. It can force PDF output when a single condition's note
 * is longer than textLimit, and it checks the operation name. It then builds PrecisData from the
 * bundle's encounter and clinical entries and wraps the result in a new bundle. That bundle holds
 * either a Condition with annotation text or an Encounter plus a DocumentReference holding the
 * PDF. The ToPrecisString overloads turn each resource into comma-separated text through a Strings
 * builder, and they add the same extension values for every resource type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir3
{
    public static class Fhir3Precis
    {
        /// <summary>
        /// Operation names are compared after ToLowerInvariant, so callers may pass either value in
        /// any casing.
        /// </summary>
        private const string AsText = "$astext";
        private const string AsPdf = "$aspdf";

        /// <summary>
        /// Returns the input bundle unchanged when the operation is empty and the limit branch did
        /// not fire. Otherwise it returns a new bundle, which is empty when the precis data is
        /// invalid. Any other operation value throws ArgumentException.
        /// </summary>
        public static Bundle ApplyOperation(this Bundle bundle, string operation, int textLimit = 0)
        {
            // A textLimit of 0 or less means no limit: it skips the single-condition lookup
            // entirely and never forces a PDF.
            var condition = textLimit <= 0 ? null : FhirUtils3.GetSingleCondition(bundle);

            // A missing condition, or a condition with no Note, gives a null length that counts as
            // 0, so the branch cannot fire. Example: with textLimit 500, a 620-character note
            // takes the branch, but a 500-character note does not, because the test is strictly
            // greater.
            var length1 = condition != null ? condition.Note?.AsText().Length : null;
            var currentLength = length1.HasValue ? length1.GetValueOrDefault() : 0;
            if (textLimit > 0 && currentLength > textLimit)
            {
                // The Encounter is added to the input bundle, which CreatePrecisData reads next.
                // The caller's operation is then overridden to PDF, even when it was empty.
                bundle.AddResourceEntry(CreateEncounter(condition));
                operation = AsPdf;
            }

            if (string.IsNullOrEmpty(operation))
            {
                return bundle;
            }

            // Lowercased so that, for example, "$AsText" matches the constant.
            operation = operation.ToLowerInvariant();
            if (operation != AsText && operation != AsPdf)
            {
                throw new System.ArgumentException(@"Invalid operation for Post ""Patient""");
            }

            // Built from the input bundle's entries; the response is a separate, fresh bundle.
            var precisData = bundle.CreatePrecisData();

            var responseBundle = FhirUtils3.EmptyBundle();
            if (precisData.Invalid)
            {
                return responseBundle;
            }

            // In the text path AsCondition rechecks the limit against the full precis text and can
            // still return a PDF document.
            return operation == AsText ? responseBundle.AsCondition(precisData, textLimit) : responseBundle.AsDocument(precisData);
        }

        /// <summary>
        /// Changes the passed condition's Id to "2" in place, so it does not share Id "1" with the
        /// new Encounter. The encounter's period has only an end, taken from the condition's
        /// asserted date.
        /// </summary>
        private static Encounter CreateEncounter(Condition condition)
        {
            condition.Id = "2";
            return new Encounter
            {
                Id = "1",
                Identifier = FhirUtils3.CreateIdentifierList(null, "1"),
                Status = Encounter.EncounterStatus.Finished,
                Subject = condition.Subject,
                Period = new Period
                {
                    End = condition.AssertedDate
                }
            };
        }


        /// <summary>
        /// Adds two entries in a fixed order: Encounter "1", then DocumentReference "2". Both point
        /// at the patient identifier from the precis data.
        /// </summary>
        private static Bundle AsDocument(this Bundle bundle, PrecisData precisData)
        {
            bundle.AddResourceEntry(CreateEncounter(precisData, "1"));
            bundle.AddResourceEntry(CreateDocumentReference(precisData, "2"));
            return bundle;
        }

        /// <summary>
        /// The period is parsed from the precis encounter date string through the default-format
        /// helper.
        /// </summary>
        private static Encounter CreateEncounter(PrecisData precisData, string id)
        {
            return new Encounter
            {
                Id = id,
                Identifier = FhirUtils3.CreateIdentifierList(null, id),
                Status = Encounter.EncounterStatus.Finished,
                Subject = precisData.Patient.IdentifierAsResourceReference(),
                Period = FhirUtils3.CreatePeriodFromDefaultDateFormat(precisData.EncounterDate)
            };
        }

        private static DocumentReference CreateDocumentReference(PrecisData precisData, string id)
        {
            // The random extension is dropped and ".pdf" is added, so a random "k3j2x0qa.z1t"
            // becomes "k3j2x0qa.pdf". Each call therefore gives a new master identifier that has
            // no link to the content.
            var name = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".pdf";
            return new DocumentReference
            {
                Id = id,
                Identifier = FhirUtils3.CreateIdentifierList(null, id),
                MasterIdentifier = FhirUtils3.CreateIdentifier(name, null),
                Status = DocumentReferenceStatus.Current,
                Type = CreateDocumentType(),
                Subject = precisData.Patient.IdentifierAsResourceReference(),
                Indexed = DateUtils.DefaultDateStringToDate(precisData.EncounterDate),
                Description = precisData.Title,
                Content = CreateAttachment(precisData)
            };
        }

        private static CodeableConcept CreateDocumentType()
        {
            // A single LOINC coding; unlike the Condition in AsCondition, no second coding system
            // is given.
            return FhirUtils3.CreateCodeableConcept("http://loinc.org/", "55112-7", "Document summary");
        }

        private static List<DocumentReference.ContentComponent> CreateAttachment(PrecisData precisData)
        {
            return new List<DocumentReference.ContentComponent>
            {
                new DocumentReference.ContentComponent
                {
                    // The PDF bytes are rendered from the precis data here and embedded inline in
                    // the attachment.
                    Attachment = new Attachment
                    {
                        ContentType = "application/pdf",
                        Data = precisData.AsPdfBinary()
                    }
                }
            };
        }


        /// <summary>
        /// Rechecks the limit against the whole precis text across all sections. That text can
        /// exceed the limit even when the earlier single-note check passed. The strictly-greater
        /// rule is the same in both checks.
        /// </summary>
        private static Bundle AsCondition(this Bundle bundle, PrecisData precisData, int textLimit)
        {
            if (textLimit > 0 && precisData.AsText.Length > textLimit)
            {
                return bundle.AsDocument(precisData);
            }

            // The one Condition carries both a READ2 and a SNOMED coding for a comment note. Its
            // notes are annotations built from the precis lines.
            bundle.AddResourceEntry(new Condition
            {
                Id = "1",
                Identifier = FhirUtils3.CreateIdentifierList(null, "1"),
                Subject = precisData.Patient.IdentifierAsResourceReference(),
                AssertedDate = DateUtils.ConvertDefaultDateToFhirDate(precisData.EncounterDate),
                Code = FhirUtils3.CreateCodeableConcept("READ2", "9b04.", "Comment note", "SNOMED",
                                                        "37331000000100", "Comment note"),
                Note = FhirUtils3.AsAnnotationList(precisData.AsLines, true)
            });
            return bundle;
        }


        private static PrecisData CreatePrecisData(this Bundle bundle)
        {
            // With no entries, the new, unfilled PrecisData is returned as is; its Invalid flag
            // then decides what ApplyOperation returns.
            var precisData = new PrecisData();
            // Get the Entries
            if (bundle.Entry == null || bundle.Entry.Count == 0)
            {
                return precisData;
            }
            // Each resource is cast with as, so entries that are not DomainResources become null
            // items instead of being dropped. The section helpers below turn those into null
            // strings or, for observations, into nothing.
            var clinicalData = bundle.Entry.Select(e => e.Resource as DomainResource).ToList();
            var encounter = clinicalData.CheckEntriesAndGetEncounter();

            // The date is formatted dd/MM/yyyy. If the period yields no string, today's date from
            // FhirSystemTime is used in the default format.
            precisData.EncounterDate = encounter.Period.ToDateOrDateTimeString("dd/MM/yyyy");
            if (string.IsNullOrEmpty(precisData.EncounterDate))
            {
                precisData.EncounterDate = DateUtils.ToDefaultDateString(FhirSystemTime.Now().DateTime);
            }

            // This patient identifier is reused as the subject of every resource created for the
            // response.
            precisData.Patient = encounter.Subject.GetIdentifier();

            clinicalData.ToPrecis(precisData);

            return precisData;
        }

        private static void ToPrecis(this List<DomainResource> entries, PrecisData precisData)
        {
            // Sections are added in this fixed order. Each resource's own date is passed to
            // Strings.AddDate together with this encounter date.
            precisData.AddSection("Conditions/Problems", entries.Conditions(precisData.EncounterDate));
            precisData.AddSection("Observations", entries.Observations(precisData.EncounterDate));
            precisData.AddSection("Allergies", entries.Allergies(precisData.EncounterDate));
            precisData.AddSection("Medication", entries.Medication(precisData.EncounterDate));
            precisData.AddSection("Immunizations", entries.Immunisations(precisData.EncounterDate));
        }

        private static IEnumerable<string> Conditions(this IEnumerable<DomainResource> entries, string date)
        {
            // The as cast turns every entry that is not a Condition into null, and ToPrecisString
            // returns null for it. The sequence therefore has one item per bundle entry, with
            // nulls for the other types.
            return entries.Select(r => r as Condition).Select(c => c.ToPrecisString(date));
        }

        private static IEnumerable<string> Observations(this IEnumerable<DomainResource> entries, string date)
        {
            // This section uses SelectMany because the Observation overload returns a list.
            // Non-observations give an empty list and add nothing. Each observation adds its own
            // line plus one line per component.
            return entries.Select(r => r as Observation).SelectMany(o => o.ToPrecisString(date));
        }

        private static IEnumerable<string> Allergies(this IEnumerable<DomainResource> entries, string date)
        {
            return entries.Select(r => r as AllergyIntolerance).Select(a => a.ToPrecisString(date));
        }

        private static IEnumerable<string> Medication(this IEnumerable<DomainResource> entries, string date)
        {
            return entries.Select(r => r as MedicationRequest).Select(m => m.ToPrecisString(date));
        }

        private static IEnumerable<string> Immunisations(this IEnumerable<DomainResource> entries, string date)
        {
            return entries.Select(r => r as Immunization).Select(i => i.ToPrecisString(date));
        }


        /// <summary>
        /// Parts are added in this order: asserted date, code display, note text, then extension
        /// values, joined into one comma string.
        /// </summary>
        public static string ToPrecisString(this Condition condition, string encounterDate = null)
        {
            if (condition == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(condition.AssertedDate.ConvertFhirDateToDefaultDate(), encounterDate);
            strings.AddText(condition.Code.DisplayValue());
            strings.AddText(condition.Note.AsText());

            strings.AddExtensions(condition);

            return strings.AsCommaString();
        }

        /// <summary>
        /// Returns a list: item 0 describes the observation itself, followed by one string per
        /// component. A value that is not a Quantity is passed as null, which makes AddQuantity add
        /// only the code display.
        /// </summary>
        public static List<string> ToPrecisString(this Observation observation, string encounterDate = null)
        {
            var list = new List<string> { };
            if (observation == null)
            {
                return list;
            }
            var strings = new Strings();
            strings.AddDate(observation.Issued.ToDefaultDateString(), encounterDate);
            strings.AddQuantity((observation.Value as Quantity), observation.Code.DisplayValue());
            // The specimen is shown by its display, or by its identifier when the display is
            // blank.
            strings.AddResourceReference(observation.Specimen);
            strings.AddText(observation.Comment);

            strings.AddExtensions(observation);

            list.Add(strings.AsCommaString());

            list.AddComponents(observation.Component);

            return list;
        }

        public static string ToPrecisString(this AllergyIntolerance allergy, string encounterDate = null)
        {
            if (allergy == null)
            {
                return null;
            }
            var strings = new Strings();
            strings.AddDate(allergy.AssertedDate.ConvertFhirDateToDefaultDate(), encounterDate);
            strings.AddText(allergy.Code.DisplayValue());
            strings.AddText(allergy.Note.AsText());

            strings.AddExtensions(allergy);

            return strings.AsCommaString();
        }

        public static string ToPrecisString(this Immunization immunization, string encounterDate = null)
        {
            if (immunization == null)
            {
                return null;
            }
            var strings = new Strings();
            strings.AddDate(immunization.Date.ConvertFhirDateToDefaultDate(), encounterDate);
            strings.AddText(immunization.VaccineCode.DisplayValue());
            strings.AddText(immunization.Note.AsText());

            strings.AddExtensions(immunization);

            return strings.AsCommaString();
        }

        public static string ToPrecisString(this MedicationRequest prescription, string encounterDate = null)
        {
            if (prescription == null)
            {
                return null;
            }
            var strings = new Strings();
            strings.AddDate(prescription.AuthoredOn.ConvertFhirDateToDefaultDate(), encounterDate);
            // Medication may be a CodeableConcept directly; otherwise ContainedMedication supplies
            // the concept.
            var concept = prescription.Medication as CodeableConcept ?? prescription.ContainedMedication();
            strings.AddText(concept.DisplayValue());
            // Only the first dosage instruction's text is used; any further instructions are
            // ignored.
            if (prescription.DosageInstruction != null && prescription.DosageInstruction.Count > 0)
            {
                strings.AddText(prescription.DosageInstruction[0].Text);
            }

            if (prescription.DispenseRequest != null)
            {
                // No display text is passed, so a dispense quantity without a usable value adds
                // nothing.
                strings.AddQuantity(prescription.DispenseRequest.Quantity);
            }
            strings.AddExtensions(prescription);

            return strings.AsCommaString();
        }

        /// <summary>
        /// A null component list adds nothing. Otherwise each component becomes its own comma
        /// string, made of its quantity and code display.
        /// </summary>
        private static void AddComponents(this ICollection<string> list, List<Observation.ComponentComponent> components)
        {
            if (components == null)
            {
                return;
            }
            foreach (var component in components)
            {
                var strings = new Strings();
                strings.AddQuantity((component.Value as Quantity), component.Code.DisplayValue());

                list.Add(strings.AsCommaString());
            }
        }

        /// <summary>
        /// Extension values are appended in a fixed order: the Active flag, the code-list display,
        /// notes, then prescription type. Only the code-list value goes through AddTextIfNew rather
        /// than AddText.
        /// </summary>
        private static void AddExtensions(this Strings strings, IExtendable extendable)
        {
            if (extendable.GetBooleanExtension("http://fhir.mireto.com/activeProblem"))
            {
                strings.AddText("Active");
            }

            var codeListText =
                FhirUtils3.DisplayValue(extendable.GetCodeableConceptExtension("http://fhir.mireto.com/codeList"));
            strings.AddTextIfNew(codeListText);


            strings.AddText(extendable.GetStrExtension("http://fhir.mireto.com/notes"));
            strings.AddText(extendable.GetStrExtension("http://fhir.mireto.com/prescriptionType"));
        }

        private static void AddResourceReference(this Strings strings, ResourceReference reference,
                                               string defaultText = null)
        {
            if (reference == null)
            {
                strings.AddText(defaultText);
                return;
            }

            // A display that is empty or only whitespace falls back to the reference's identifier.
            strings.AddText(string.IsNullOrWhiteSpace(reference.Display) ? reference.GetIdentifier() : reference.Display);
        }

        /// <summary>
        /// There are three outcomes. A null quantity adds only displayText. A quantity whose
        /// TryGetValue fails adds nothing at all, not even displayText. Otherwise displayText,
        /// value and unit are added together.
        /// </summary>
        private static void AddQuantity(this Strings strings, Quantity quantity, string displayText = null)
        {
            if (quantity == null)
            {
                strings.AddText(displayText);
                return;
            }

            decimal? value;
            string unit;
            if (!quantity.TryGetValue(out value, out unit))
            {
                return;
            }

            strings.AddQuantity(displayText, value, unit);
        }
    }
}
