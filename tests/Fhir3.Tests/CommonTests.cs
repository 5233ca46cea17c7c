/*
 * Covers the shared helpers behind the FHIR conversion: date parsing and formatting between
 * day-first text and FHIR dates, the repeat-information extension, code scheme matching, SNOMED
 * description ids, and the text builders Strings, PrecisData and Utils. Invalid or blank input
 * mostly yields null, an empty string or DateTime.MinValue rather than an exception.
 */
using System;
using Common;
using Fhir3;
using Hl7.Fhir.Model;
using Xunit;

namespace Fhir3.Tests
{
    public class CommonTests
    {
        [Fact]
        public void DefaultDatesConvertToAndFromFhirDates()
        {
            // Only day-first input converts; text already in FHIR form, or blank text, gives null.
            Assert.Equal("2024-03-05", DateUtils.ConvertDefaultDateToFhirDate("05/03/2024"));
            Assert.Null(DateUtils.ConvertDefaultDateToFhirDate("2024-03-05"));
            Assert.Null(DateUtils.ConvertDefaultDateToFhirDate(" "));
            // The written date is kept: a late-evening time with a negative offset would be the
            // next day in UTC, but the converted value keeps the day as written.
            Assert.Equal("05/03/2024", "2024-03-05T23:30:00-05:00".ConvertFhirDateToDefaultDate());
            // A year-only value fills the day and month with 01.
            Assert.Equal("01/01/2024", "2024".ConvertFhirDateToDefaultDate());
            Assert.Null("soon".ConvertFhirDateToDefaultDate());
            // Only the prefix is checked, so the offset suffix after the seconds is left
            // unchecked.
            Assert.StartsWith("2024-03-05T10:30:00", DateUtils.ConvertLongDateTimeToFhirDate("05/03/2024 10:30"));
            Assert.Null(DateUtils.ConvertLongDateTimeToFhirDate("05/03/2024"));
            Assert.Equal(new DateTime(2024, 3, 5, 10, 30, 15), DateUtils.DefaultDateTimeStringToDateTime("05/03/2024", "10:30:15"));
            // An unparseable time gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, DateUtils.DefaultDateTimeStringToDateTime("05/03/2024", "late"));
            Assert.Null(((DateTimeOffset?)null).ToDefaultDateString());
        }

        [Fact]
        public void PeriodsGiveTheEndElseTheStart()
        {
            // The end is preferred whenever it is present. A null end falls back to the start,
            // formatted with the given pattern, and if neither is usable the result is an empty
            // string.
            Assert.Equal("06/03/2024", DateUtils.FhirEndOrStartToFormattedDateOrDateTime("2024-03-05", "2024-03-06", "dd/MM/yyyy"));
            Assert.Equal("05/03/2024 10:30", DateUtils.FhirEndOrStartToFormattedDateOrDateTime("2024-03-05T10:30:00+00:00", null, "dd/MM/yyyy HH:mm"));
            Assert.Equal("", DateUtils.FhirEndOrStartToFormattedDateOrDateTime(null, "", "dd/MM/yyyy"));
            // An unparseable end time leaves End null but still yields a period. An unparseable
            // start time yields no period at all.
            var period = FhirUtils3.CreatePeriodFromDefaultDateFormat("05/03/2024", "09:00", "bad");
            Assert.StartsWith("2024-03-05T09:00:00", period.Start);
            Assert.Null(period.End);
            Assert.Null(FhirUtils3.CreatePeriodFromDefaultDateFormat("05/03/2024", "bad", "bad"));
        }

        [Fact]
        public void RepeatInformationSkipsAMissingCount()
        {
            var request = new MedicationRequest();

            // Both the null count and the MinValue date are left out, so only the issued-count
            // sub-extension remains under the single outer extension.
            request.AddCareConnectRepeatInfoExtension(null, 2, DateTime.MinValue);

            Assert.Equal("numberOfRepeatPrescriptionsIssued", Assert.Single(Assert.Single(request.Extension).Extension).Url);
        }

        [Fact]
        public void SchemesMatchByShortNameOrUri()
        {
            // Short names map to their canonical URIs, and a value that is already a URI passes
            // through unchanged.
            Assert.Equal("http://snomed.info/sct", CodeScheme.PreferredFhirScheme("SNOMED"));
            Assert.Equal("http://read.info/ctv3", CodeScheme.PreferredFhirScheme("CTV3"));
            Assert.Equal("http://loinc.org", CodeScheme.PreferredFhirScheme("http://loinc.org"));
            // Either the URI or the short name matches a short-name scheme, but a null system
            // matches nothing.
            Assert.True(CodeScheme.MatchesScheme("http://read.info/readv2", "READ2"));
            Assert.True(CodeScheme.MatchesScheme("READ2", "READ2"));
            Assert.False(CodeScheme.MatchesScheme("http://read.info/readv2", "CTV3"));
            Assert.False(CodeScheme.MatchesScheme(null, "CTV3"));
        }

        [Fact]
        public void SnomedDescriptionIdIsReadNestedOrFlat()
        {
            var nested = new Coding();
            var sctdescid = new Extension { Url = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-coding-sctdescid" };
            sctdescid.AddExtension("descriptionId", new Id("37436014"));
            // The description id is read either from a child "descriptionId" inside the nested
            // extension or from a flat extension holding the value directly.
            nested.TryAddExtensionWithExtensions(sctdescid);
            var flat = new Coding();
            flat.AddExtension("http://fhir.mireto.com/snomedDescriptionId", new Id("1234567014"));

            Assert.Equal("37436014", nested.GetSnomedDescriptionId());
            Assert.Equal("1234567014", flat.GetSnomedDescriptionId());
            Assert.Null(((Coding)null).GetSnomedDescriptionId());
        }

        [Fact]
        public void StringsJoinTheNewPartsOfALine()
        {
            var strings = new Strings();
            // The AddDate calls show the rule: a date equal to its comparison date adds nothing,
            // while a different one is appended. Blank text and repeated text are skipped, and a
            // quantity is written as name, value and unit separated by spaces.
            strings.AddDate("01/12/2026", "01/12/2026");
            strings.AddText("Asthma");
            strings.AddText(" ");
            strings.AddTextIfNew("Asthma");
            strings.AddTextIfNew("Respiratory");
            strings.AddQuantity("Peak flow", 450.5m, "L/min");
            strings.AddDate("02/12/2026", "01/12/2026");

            Assert.Equal("Asthma, Respiratory, Peak flow 450.5 L/min, 02/12/2026", strings.AsCommaString());
        }

        [Fact]
        public void PrecisDataDropsEmptyLinesAndSections()
        {
            var precis = new PrecisData();
            // A section whose lines are all null or empty is dropped, as is a null section, so
            // PrecisData stays Invalid until one section has real content.
            precis.AddSection("Empty", new string[] { null, "" });
            precis.AddSection("None", null);
            Assert.True(precis.Invalid);

            precis.AddSection("Allergies", new[] { "Penicillin", null });

            Assert.False(precis.Invalid);
            // AsLines gives each heading followed by its non-empty lines.
            Assert.Equal(new[] { "Allergies", "Penicillin" }, precis.AsLines);
        }

        [Fact]
        public void UtilsJoinSplitAndProfile()
        {
            // Null and whitespace parts are skipped when joining.
            Assert.Equal("Dr Jane Smith", Utils.SeparatedStrings(" ", "Dr", null, " ", "Jane Smith"));
            // Splitting trims and collapses runs of spaces, and all-blank text gives null.
            Assert.Equal(new[] { "Jane", "Ann" }, Utils.GetStringAsArray(" Jane  Ann "));
            Assert.Null(Utils.GetStringAsArray(" "));
            // With no profile text the bundle has no Meta. Comma-separated profiles are split and
            // trimmed.
            Assert.Null(FhirUtils3.EmptyBundle().Meta);
            Assert.Equal(new[] { "http://a", "http://b" }, FhirUtils3.EmptyBundle("http://a, http://b").Meta.Profile);
            Assert.Equal(0, ((int[])null).ItemCount());
        }
    }
}
