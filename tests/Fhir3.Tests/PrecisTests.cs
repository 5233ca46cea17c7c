/*
 * Runs the consultation summary operations on a sample bundle read from consultation.json.
 * ApplyOperation with an operation name, and optionally a length limit, turns a bundle into either
 * a Condition whose notes list each section, or an Encounter with a PDF DocumentReference when the
 * text is too long or a PDF is asked for. It also covers entry checks, validation messages, the
 * JSON round trip and splitting a simple quantity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Fhir3;
using Hl7.Fhir.Model;
using Xunit;

namespace Fhir3.Tests
{
    public class PrecisTests
    {
        /// <summary>
        /// The file is read once when the class is first used and must be copied to the test output
        /// folder. If it is missing, a TypeInitializationException fails every test that touches
        /// it.
        /// </summary>
        private static readonly string Example = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "consultation.json"));

        /// <summary>
        /// Each call parses a new bundle, so a test that changes its bundle does not affect the
        /// others.
        /// </summary>
        private static Bundle Consultation() => Example.ToBundle();

        /// <summary>
        /// The phrase is 7 characters long, so the note is about length characters long. For 20000,
        /// 2857 repeats give 19999 characters.
        /// </summary>
        private static Condition LongCondition(int length) => new Condition
        {
            Id = "c1",
            Subject = new ResourceReference { Reference = "Patient/77" },
            AssertedDate = "2026-02-03",
            Code = FhirUtils3.CreateCodeableConcept("Asthma"),
            Note = string.Concat(Enumerable.Repeat("wheeze ", length / 7)).AsAnnotationList("n1"),
        };

        [Fact]
        public void AsTextGivesAConditionWhoseNotesAreTheSections()
        {
            // Operation names are matched regardless of case, since "$AsText", "$astext" and
            // "$aspdf" all work.
            var result = Consultation().ApplyOperation("$AsText");

            var condition = (Condition)Assert.Single(result.Entry).Resource;
            Assert.Equal("9434765919", condition.Subject.Identifier.Value);
            // The asserted date comes from the encounter's period. The notes alternate section
            // headings with their lines, and condition lines leave out a date that matches the
            // consultation date.
            Assert.Equal("2026-12-01", condition.AssertedDate);
            Assert.Equal(new[]
            {
                "Conditions/Problems", "Hypertension, Review in four weeks",
                "Observations", "Blood pressure", "Systolic blood pressure 150 mmHg", "Diastolic blood pressure 95 mmHg",
                "Allergies", "14/06/2019, Penicillin allergy",
                "Medication", "Amlodipine 5mg tablets, One tablet daily, 28 tablet",
                "Immunizations", "20/10/2026, Influenza vaccine",
            }, condition.Note.Select(n => n.Text));
        }

        [Fact]
        public void AsPdfGivesAnEncounterAndAPdfDocument()
        {
            var result = Consultation().ApplyOperation("$aspdf");

            var encounter = (Encounter)result.Entry[0].Resource;
            var document = (DocumentReference)result.Entry[1].Resource;
            Assert.Equal("2026-12-01", encounter.Period.End);
            Assert.Equal("9434765919", document.Subject.Identifier.Value);
            Assert.Equal("Consultation summary 01/12/2026", document.Description);
            Assert.Equal(new DateTime(2026, 12, 1), document.Indexed.Value.Date);
            Assert.EndsWith(".pdf", document.MasterIdentifier.Value);
            // The first four bytes of the attachment must be the PDF header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(document.Content[0].Attachment.Data, 0, 4));
            Assert.False(document.Invalid());
        }

        [Fact]
        public void OverLongSingleConditionForcesAPdfOfSeveralPages()
        {
            var bundle = FhirUtils3.EmptyBundle();
            bundle.AddResourceEntry(LongCondition(20000));

            // With a 100-character limit, the long note cannot stay as text, so the result becomes
            // an Encounter followed by a DocumentReference.
            var result = bundle.ApplyOperation("$astext", 100);

            var document = (DocumentReference)result.Entry[1].Resource;
            // With no Encounter in the bundle, the encounter period is taken from the condition's
            // asserted date.
            Assert.Equal("03/02/2026", ((Encounter)result.Entry[0].Resource).Period.ToDateOrDateTimeString("dd/MM/yyyy"));
            var pdf = Encoding.ASCII.GetString(document.Content[0].Attachment.Data);
            // Splitting gives one more piece than there are matches. "/Type /Pages" also contains
            // "/Type /Page", so its matches are subtracted. For example, 3 pages and 1 page tree
            // give 4 - 1 = 3, which is more than one page.
            Assert.True(pdf.Split("/Type /Page").Length - 1 - (pdf.Split("/Type /Pages").Length - 1) > 1);
        }

        [Fact]
        public void TextLongerThanTheLimitFallsBackToAPdf()
        {
            var bundle = Consultation();

            // Limit 50 is exceeded and falls back to a PDF, limit 5000 fits as text, and a
            // negative limit also keeps the text.
            Assert.IsType<DocumentReference>(bundle.ApplyOperation("$astext", 50).Entry[1].Resource);
            Assert.IsType<Condition>(Consultation().ApplyOperation("$astext", 5000).Entry[0].Resource);
            Assert.IsType<Condition>(Consultation().ApplyOperation("$astext", -1).Entry[0].Resource);
        }

        [Fact]
        public void NoOperationReturnsTheBundleAndAnUnknownOneThrows()
        {
            var bundle = Consultation();

            // A null operation returns the same bundle instance, while an unknown operation name
            // throws.
            Assert.Same(bundle, bundle.ApplyOperation(null));
            Assert.Throws<ArgumentException>(() => bundle.ApplyOperation("$asword"));
        }

        [Fact]
        public void EmptyBundleGivesAnEmptyResponse()
        {
            // An empty bundle gives an empty response instead of failing the one-Encounter check.
            Assert.Empty(FhirUtils3.EmptyBundle().ApplyOperation("$astext").Entry);
        }

        [Fact]
        public void EncounterWithoutPeriodIsDatedToday()
        {
            var bundle = Consultation();
            ((Encounter)bundle.Entry[0].Resource).Period = null;

            var condition = (Condition)bundle.ApplyOperation("$astext").Entry[0].Resource;

            // With no period, the consultation is dated today. The condition's own date then
            // differs from it, so that date now starts the condition's line.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), condition.AssertedDate);
            Assert.Contains("01/12/2026, Hypertension, Review in four weeks", condition.Note.Select(n => n.Text));
        }

        [Fact]
        public void JsonRoundTripKeepsTheContent()
        {
            var json = Consultation().ToJson();

            // Serialising, parsing and serialising again must give identical compact JSON, with
            // resourceType written first.
            Assert.Equal(json, json.ToBundle().ToJson());
            Assert.Contains("\"valueQuantity\":{\"value\":150,\"unit\":\"mmHg\"}", json);
            Assert.Contains("\"medicationCodeableConcept\":{\"text\":\"Amlodipine 5mg tablets\"}", json);
            Assert.StartsWith("{\"resourceType\":\"Bundle\"", json);
        }

        [Fact]
        public void CheckEntriesRefusesBundlesThatAreNotOneConsultation()
        {
            var encounter = new Encounter { Status = Encounter.EncounterStatus.Finished };
            var document = new DocumentReference();
            // Returns the refusal message, so each case can check the wording that names the
            // broken rule.
            string Refusal(params DomainResource[] entries) =>
                Assert.Throws<ArgumentException>(() => entries.ToList().CheckEntriesAndGetEncounter(true)).Message;

            Assert.Contains("exactly one Encounter", Refusal(new Condition()));
            Assert.Contains("exactly one Encounter", Refusal(encounter, new Encounter()));
            // Unsupported types are named once each, in the order they first appear, even when
            // repeated.
            Assert.Contains("Location, Basic entries", Refusal(encounter, new Location(), new Basic(), new Location()));
            Assert.Contains("multiple DocumentReference", Refusal(encounter, document, new DocumentReference()));
            // Without the flag set to true, a DocumentReference entry is refused. With it, order
            // does not matter and the same Encounter instance is returned.
            Assert.Throws<ArgumentException>(() => new List<DomainResource> { encounter, document }.CheckEntriesAndGetEncounter());
            Assert.Same(encounter, new List<DomainResource> { document, encounter }.CheckEntriesAndGetEncounter(true));
            var withPatient = "{\"resourceType\":\"Bundle\",\"entry\":[{\"resource\":{\"resourceType\":\"Encounter\",\"status\":\"finished\"}},{\"resource\":{\"resourceType\":\"Patient\",\"id\":\"1\"}}]}".ToBundle();
            // Patient entries are refused when the operation runs, not only when
            // CheckEntriesAndGetEncounter is called directly.
            Assert.Contains("containing Patient entries", Assert.Throws<ArgumentException>(() => withPatient.ApplyOperation("$astext")).Message);
        }

        [Fact]
        public void ValidateRefusesAMissingMandatoryElement()
        {
            var observation = new Observation { Id = "o1", Status = ObservationStatus.Final, Code = new CodeableConcept { Text = "BP" } };
            // A complete observation passes validation without throwing.
            observation.Validate();

            observation.Component.Add(new Observation.ComponentComponent());
            // An empty component lacks its mandatory elements. The message is the given label,
            // then "failed validation for", then the resource type and id.
            var error = Assert.Throws<InvalidOperationException>(() => observation.Validate("Posted"));
            Assert.Equal("Posted failed validation for Observation o1", error.Message);
        }

        [Theory]
        [InlineData("2.5 ml", 2.5, "ml")]
        [InlineData(" 10 ", 10.0, null)]
        [InlineData("1/2 tab", null, "1/2 tab")]
        [InlineData("as directed", null, "as directed")]
        public void ToSimpleQuanitySplitsValueAndUnit(string text, double? value, string unit)
        {
            // A leading number becomes the value, and the rest after a space becomes the unit, or
            // null when there is no rest. Text that does not start with a plain number becomes the
            // unit whole, with a null value.
            var quantity = text.ToSimpleQuanity();

            Assert.Equal((decimal?)value, quantity.Value);
            Assert.Equal(unit, quantity.Unit);
            // Blank text gives no quantity at all.
            Assert.Null("  ".ToSimpleQuanity());
        }
    }
}
