/*
 * Reads date strings into nullable DateTime values: blank input gives null, then a fixed list of
 * day-first and ISO formats is tried before a general invariant-culture parse.
 */
using System.Globalization;

namespace GALREVAN.SLibrary.Business.Helpers
{
    public static class LibraryMigrationHelper
    {
        private static readonly string[] DateFormats =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd-MM-yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy"
        };

        /// <summary>A catalogue or loan date as written (dd/MM/yyyy and the like, or ISO 8601); null when it is none.</summary>
        public static DateTime? GetDateTime(this string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim();
            // The exact formats are tried first so that "05/03/2021" reads day first, as 5 March;
            // the invariant general parse would read it month first.
            if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date : null;
        }
    }
}
