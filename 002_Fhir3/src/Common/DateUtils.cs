using System;
using System.Globalization;

namespace Common
{
    /// <summary>
    /// Converts between the clinical system's default date text (dd/MM/yyyy) and FHIR dates.
    /// </summary>
    public static class DateUtils
    {
        public const string DefaultDateFormat = "dd/MM/yyyy";
        private const string FhirDateFormat = "yyyy-MM-dd";
        private const string FhirDateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";
        private static readonly string[] TimeFormats = { "HH:mm", "HH:mm:ss" };
        private static readonly string[] FhirFormats = { "yyyy", "yyyy-MM", FhirDateFormat };

        /// <summary>
        /// Gives the FHIR date of a default date, or null when it is blank or cannot be read.
        /// </summary>
        public static string ConvertDefaultDateToFhirDate(string date)
        {
            return TryParseDefaultDate(date, out var value) ? value.ToString(FhirDateFormat, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Gives the FHIR dateTime of a default date followed by a time, or null when it cannot be read.
        /// </summary>
        public static string ConvertLongDateTimeToFhirDate(string dateTime)
        {
            var parts = (dateTime ?? string.Empty).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var value = parts.Length == 2 ? DefaultDateTimeStringToDateTime(parts[0], parts[1]) : DateTime.MinValue;
            return value == DateTime.MinValue ? null : new DateTimeOffset(value).ToString(FhirDateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives the default date at the time (HH:mm or HH:mm:ss), or DateTime.MinValue when either cannot be read.
        /// </summary>
        public static DateTime DefaultDateTimeStringToDateTime(string date, string time)
        {
            return TryParseDefaultDate(date, out var day)
                   && DateTime.TryParseExact(time, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock)
                ? day.Add(clock.TimeOfDay)
                : DateTime.MinValue;
        }

        public static DateTimeOffset? DefaultDateStringToDate(string date)
        {
            return TryParseDefaultDate(date, out var value) ? new DateTimeOffset(value) : (DateTimeOffset?)null;
        }

        public static string ToDefaultDateString(this DateTime date)
        {
            return date.ToString(DefaultDateFormat, CultureInfo.InvariantCulture);
        }

        public static string ToDefaultDateString(this DateTimeOffset? date)
        {
            return date?.DateTime.ToDefaultDateString();
        }

        /// <summary>
        /// Gives the default date of a FHIR date or dateTime, or null when it is blank or cannot be read.
        /// </summary>
        public static string ConvertFhirDateToDefaultDate(this string fhirDate)
        {
            return TryParseFhirDate(fhirDate, out var value) ? value.DateTime.ToDefaultDateString() : null;
        }

        /// <summary>
        /// Gives the end, or else the start, of a FHIR period in the format; empty when neither can be read.
        /// </summary>
        public static string FhirEndOrStartToFormattedDateOrDateTime(string start, string end, string format)
        {
            return TryParseFhirDate(end, out var value) || TryParseFhirDate(start, out value)
                ? value.ToString(format, CultureInfo.InvariantCulture)
                : string.Empty;
        }

        private static bool TryParseDefaultDate(string date, out DateTime value)
        {
            return DateTime.TryParseExact(date?.Trim(), DefaultDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        private static bool TryParseFhirDate(string fhirDate, out DateTimeOffset value)
        {
            if (DateTime.TryParseExact(fhirDate, FhirFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                value = new DateTimeOffset(date, TimeSpan.Zero);
                return true;
            }
            return DateTimeOffset.TryParse(fhirDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }
    }

    public static class FhirSystemTime
    {
        public static DateTimeOffset Now()
        {
            return DateTimeOffset.Now;
        }
    }
}
