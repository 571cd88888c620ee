/*
 * Three independent parsers for query-style text: timecodes to TimeSpan, \xHH escapes to chars,
 * and comma lists of ids and ranges to integer lists, the last in an open and a bounded form.
 * toDateTime and toString return null for text they cannot read, while toEvents returns null only
 * for null input and skips parts it cannot read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// String conversions: timecodes, escaped byte text and event id lists.
    /// </summary>
    public static class SOLNOTECString
    {
        /// <summary>
        /// A timecode (HH:mm:ss, fractional secs optional) to its TimeSpan - null if not a timecode.
        /// </summary>
        public static TimeSpan? toDateTime(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            TimeSpan timecode;
            // Parsing trims the text and uses TimeSpan's invariant formats, so "01:02:03.5" gives
            // 1 h 2 min 3.5 s, "10:30" reads as hours and minutes, and a bare "5" as five days.
            if (!TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out timecode)) return null;
            return timecode;
        }

        /// <summary>
        /// Decodes "\xHH" escapes (2 hex digits) to their chars, other chars pass as they are - null if an escape is malformed.
        /// </summary>
        public static string toString(string input)
        {
            if (input == null) return null;
            var sb = new StringBuilder(input.Length);
            for (var i = 0; i < input.Length; i++)
            {
                // A backslash not followed by x, or one at the very end, is copied as an ordinary
                // char.
                if (input[i] == '\\' && i + 1 < input.Length && input[i + 1] == 'x')
                {
                    // Example: a "\x4" at the end fails here, while "\x0D" yields the char with
                    // code 13.
                    if (i + 3 >= input.Length) return null;                               // truncated escape
                    var hi = _hexDigit(input[i + 2]); var lo = _hexDigit(input[i + 3]);
                    if (hi < 0 || lo < 0) return null;                                    // not 2 hex digits
                    // Two hex digits give a code from 0 to 255, stored as one char; i += 3 plus
                    // the loop's ++ steps over all four escape chars.
                    sb.Append((char)((hi << 4) | lo));
                    i += 3;
                }
                else sb.Append(input[i]);
            }
            return sb.ToString();
        }
        static int _hexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// A query to its event ids: an optional leading "?", then comma delimited values or "-" ranges (16-bit numbers).
        /// </summary>
        public static List<int> toEvents(string input)
        {
            if (input == null) return null;                                        // no query
            var events = new List<int>();
            // Only a leading "?" is trimmed; empty parts, as from "1,,2" or a trailing comma, are
            // skipped.
            foreach (var part in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                // A part splits on '-', so "-3" has an empty first half and is ignored; negatives
                // cannot be written, and a part with three or more pieces is skipped.
                var range = part.Split('-');
                short low, high;                                                   // not a number or an inverted range, ignored
                // NumberStyles.Integer allows surrounding spaces and a sign, so " 4 " is read;
                // values outside -32768..32767 fail and the part is dropped.
                if (range.Length <= 2 && short.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out low))
                {
                    if (range.Length == 1) high = low;
                    else if (!short.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out high)) continue;
                    // Example: "?1-3,7,2" gives 1,2,3,7,2, keeping order and duplicates, and "5-2"
                    // adds nothing; the int counter steps past 32767 without wrapping.
                    for (int i = low; i <= high; i++) events.Add(i);
                }
            }
            return events;
        }

        /// <summary>
        /// A query to its event ids, bounded: each range clipped to min..max, each id once, at most "most" ids, in the order given.
        /// </summary>
        public static List<int> toEvents(string input, int min, int max, int most = int.MaxValue)
        {
            if (input == null) return null;                                        // no query
            var events = new List<int>();
            var seen = new HashSet<int>();                                             // each id once, where it first appears
            foreach (var part in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var range = part.Split('-');
                int low, high;                                                     // not a number or an inverted range, ignored
                // Here ids are full int values, read the same way as above.
                if (range.Length <= 2 && int.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out low))
                {
                    if (range.Length == 1) high = low;
                    else if (!int.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out high)) continue;
                    // The long counter passes int.MaxValue without wrapping when max is
                    // int.MaxValue, and reaching most stops this range and every later one.
                    // Example: "0-20,3,9" with min 5, max 8 and most 3 gives 5,6,7, while with no
                    // limit on most it gives 5,6,7,8, and 3 and 9 fall outside.
                    for (long i = Math.Max(low, min); i <= Math.Min(high, max) && events.Count < most; i++)
                        if (seen.Add((int)i)) events.Add((int)i);
                }
            }
            return events;
        }
    }
}
