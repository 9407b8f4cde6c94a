using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MainHelpers
{
    /// <summary>
    /// Reads a date and time out of text written in the usual forms.
    /// </summary>
    public static class DateTimeRoutines
    {
        static readonly string[] Formats =
        {
            "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm", "d.M.yyyy",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy h:mm:ss tt", "MM/dd/yyyy", "M/d/yyyy h:mm:ss tt", "M/d/yyyy",
            "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy",
        };

        // A date in the text: 31.12.2024, 2024-12-31 or 12/31/2024, with an optional time after it.
        static readonly Regex DateInText = new Regex(
            @"(\d{1,2}[./]\d{1,2}[./]\d{4}|\d{4}-\d{1,2}-\d{1,2})([ T]\d{1,2}:\d{2}(:\d{2})?(\s?[AaPp][Mm])?)?",
            RegexOptions.Compiled);

        /// <summary>
        /// The whole text is tried in the current culture, the invariant culture and the usual
        /// formats; failing that, the first date found inside the text is taken.
        /// </summary>
        public static bool TryParseDateTime(string text, out DateTime dateTime)
        {
            dateTime = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            if (TryParseExact(text, out dateTime))
                return true;

            var match = DateInText.Match(text);
            return match.Success && TryParseExact(match.Value, out dateTime);
        }

        static bool TryParseExact(string text, out DateTime dateTime)
        {
            return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime)
                || DateTime.TryParseExact(text, Formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime);
        }
    }
}
