/*
 * Parses date-time text against a fixed list of exact formats and falls back to the current local
 * time, next to plain property classes for assets, their categories, paging and event
 * specifications. Parsing uses the invariant culture, so month names such as those in "dd MMMM
 * yyyy" must be English. The data classes carry no logic of their own; categories nest a parent
 * reference, and asset results pair a list of assets with paging information.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelviRio.Common.Comms
{
    public class DateTimeParser
    {
        // Common date-time formats
        private static readonly string[] DateTimeFormats = new[]
        {
        "yyyy-MM-ddTHH:mm:ss.ffK",
        "yyyy-MM-ddTHH:mm:ss.fK",
        "yyyy-MM-ddTHH:mm:ssK",
        "yyyy-MM-dd HH:mm",
        "yyyy/MM/dd HH:mm:ss",
        "MM/dd/yyyy HH:mm:ss",
        "MM/dd/yyyy HH:mm",
        "MM-dd-yyyy HH:mm",
        "dd-MM-yyyy HH:mm",
        "dd/MM/yyyy HH:mm",
        "dd.MM.yyyy HH:mm",
        "dd MMMM yyyy",
        "MMMM dd, yyyy",
        "dd/MM/yy h:mm:ss tt"
    };

        /// <summary>
        /// Blank, unparseable and exception-raising input all yield DateTime.Now, so a caller
        /// cannot tell a parsed value from the fallback. Only an exact match against one of the
        /// listed formats counts; the formats are tried in array order and the first match wins.
        /// </summary>
        public static DateTime ParseDateTimeOrDefaultToNow(string dateTimeString)
        {
            if (string.IsNullOrWhiteSpace(dateTimeString))
            {
                // Null, empty and whitespace-only input is answered before any parsing is
                // attempted.
                return DateTime.Now;
            }

            // Formats ending in K accept an offset such as "+02:00" or "Z". With AssumeLocal and
            // no AdjustToUniversal, a string that carries an offset is converted to local time. A
            // string without an offset is taken as already local.
            try
            {
                // Trim whitespace from input string
                var trimmedDateTimeString = dateTimeString.Trim();

                // Attempt to parse the date-time using the formats
                if (DateTime.TryParseExact(trimmedDateTimeString, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out DateTime result))
                {
                    return result;
                }
            } catch (Exception e)
            {
                // The exception is logged and swallowed, and control falls through to the same
                // current-time fallback as a failed match.
                Logger.Log(e);
            }

            // If parsing fails, return the current date-time
            return DateTime.Now;
        }
    }


    public class SelviRioAssetDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public PrimaryCategory primaryCategory { get; set; }
    }

    public class PrimaryCategory
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public CategoryParent parent { get; set; }
        /// <summary>
        /// Typed as object, so whatever value is assigned is kept without any structure being
        /// imposed on it.
        /// </summary>
        public object children { get; set; }
    }
    public class CategoryParent
    {
        public int id { get; set; }

        public string name { get; set; }
    }

    /// <summary>
    /// One result holds a list of assets plus the paging information that goes with that list.
    /// </summary>
    public class SelviRioAssetsResultDto
    {
        public List<SelviRioAssetDto> Assets { get; set; }

        public SelviRioPagingInfoDto Page { get; set; }
    }


    public class SelviRioEventSpecDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public SelviRioEventTypeDto EventType { get; set; }
    }

    public class SelviRioEventTypeDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string TranslatedName { get; set; }
    }
}
