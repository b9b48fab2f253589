/*
 * Converts extracted text into decimals and dates. The cent separator is one static value shared
 * by all callers, so SetCentSeparator changes how every later AsDecimal call reads numbers. AsDate
 * parses with an exact format, except for the format "lt_long", which goes to ParseDateString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfPigDocumentParser.Utils
{
public static class TypeHelper
{
    /// <summary>
    /// Whichever of "." and "," is not the cent separator is removed as a thousands separator. Any
    /// value other than "." makes "." the removed one.
    /// </summary>
    private static string _centSeparator = ".";

    public static void SetCentSeparator(string separator = ".")
    {
        _centSeparator = separator;
    }

    /// <summary>
    /// Drops any text before the first digit, except a minus sign right before it, removes spaces
    /// and the other separator, and maps the cent separator to '.'. With "," set, "EUR 1.234,50"
    /// becomes 1234.50 and "EUR -1.234,50" becomes -1234.50.
    /// </summary>
    public static decimal? AsDecimal(this string text, bool useRegex = false)
    {
        var numbers = "0123456789";
        // Null text gives -1, skips the trimming and becomes "", so the result is null.
        int i = text?.IndexOfAny(numbers.ToCharArray()) ?? -1;
        // Text that already starts with a digit is kept whole.
        if (i > 0)
        {
            // Only a minus sign directly before the first digit is kept, so "- 5" loses its sign.
            if (text[i - 1] == '-') i--;
            text = text.Substring(i, text.Length - i);
        }

        string altSep = _centSeparator == "." ? "," : ".";

        text = (text?.Trim()?.Replace(" ", "")?.Replace(altSep, "").Replace(_centSeparator, ".")) ?? "";
        if (useRegex)
        {
            // Takes the first signed number and drops trailing text: "12.50EUR" gives 12.50,
            // whereas without the regex TryParse fails and null is returned.
            var match = Regex.Match(text, @"-?\d+(\.\d+)?");
            text = match.Value;
        }

        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Unlike the other overload, no prefix is cut and the cent separator is not mapped to ".";
    /// only spaces and the other separator are removed before the pattern runs.
    /// </summary>
    public static decimal? AsDecimal(this string text, string pattern, int? group = null)
    {
        string altSep = _centSeparator == "." ? "," : ".";

        text = (text?.Trim()?.Replace(" ", "")?.Replace(altSep, "")) ?? "";
        if (!string.IsNullOrEmpty(pattern))
        {
            var match = Regex.Match(text, pattern);
            // Without a group the whole match is used. A group index at or past Groups.Count
            // returns null, and a failed match leaves empty text, which also returns null.
            if (!group.HasValue)
            {
                text = match.Value;
            }
            else if (match.Groups.Count > group)
            {
                text = match.Groups[group.Value].Value;
            }
            else
            {
                return null;
            }
        }

        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value))
        {
            return value;
        }

        return null;
    }

    public static DateTime? AsDate(this string text, string format = "yyyy-MM-dd")
    {
        // This path skips the trimming below, so null text reaches ParseDateString and throws
        // there at Replace.
        if (format == "lt_long")
        {
            return ParseDateString(text, format);
        }
        // Commas become dots, so with format "yyyy.MM.dd" text written with commas parses too. The
        // null provider means the current culture is used.
        text = (text?.Trim()?.Replace(",", ".")) ?? "";
        if (DateTime.TryParseExact(text, format, null, System.Globalization.DateTimeStyles.None, out DateTime value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Expects text shaped as a four-digit year, then a month name that starts with one of the month
    /// stems below, then the day in the last two characters. Text shorter than expected throws.
    /// </summary>
    public static DateTime? ParseDateString(string text, string format)
    {
        if (format == "lt_long")
        {
            // The " m. " and " d." markers are removed so that the year, the month word and the
            // day run together.
            text = text.Replace(" m. ", "").Replace(" d.", "");
            if (!int.TryParse(text.Substring(0, 4), out int year))
            {
                return null;
            }

            var months = new List<string>() {
                "saus", "vasar", "kov", "baland", "geguž", "biržel", "liep", "rugpjū", "rugsėj", "spal", "lapkri", "gruod"
            };

            var monthText = text.Remove(0, 4).ToLower();
            // FindIndex returns -1 when no stem matches, which becomes month 0. Stems are tried in
            // list order, and the first match wins.
            int month = months.FindIndex(x => monthText.StartsWith(x)) + 1;

            if (month == 0)
            {
                return null;
            }

            // Only digits in the last two characters count: a text ending "15" gives 15, and one
            // ending "x5" gives 5.
            var dayText = Regex.Match(text.Substring(text.Length - 2, 2), @"\d+").Value;

            if (string.IsNullOrEmpty(dayText))
            {
                return null;
            }

            if (!int.TryParse(dayText, out int day))
            {
                return null;
            }

            // The DateTime constructor throws for a day the month lacks, such as day 31 with month
            // 2.
            return new DateTime(year, month, day);
        }
        return null;
    }

}
}
