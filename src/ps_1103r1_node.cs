/*
 * Parses, validates, formats and does arithmetic on timestamps made of year, month, day, an A or P
 * half, hour 00–11, a one-based minute and a one-based second, and also accepts a second layout
 * with the half marker at the end. Fields turns a stamp into a Julian day number and a one-based
 * second of day c, and Stamp turns such a pair back into the canonical layout, so sort_key, add
 * and now all finish in Stamp. A day has 86400 seconds plus one when StellarCount steps up and one
 * on listed dates; the extra seconds sit in the final slot P 11 57. Normalise and SecondsBefore
 * use the same day lengths, so add and diff agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Hub
{
    internal static class psí1103r1
    {
        /// <summary>
        /// Keyed by month (1 or 7); the day that gets one extra second is the first of that month
        /// in each listed year. LeapDaysBefore walks the same table.
        /// </summary>
        private static readonly Dictionary<int, int[]> LeapSecondDays = new Dictionary<int, int[]>
        {
            { 1, new[] { 1973, 1974, 1975, 1976, 1977, 1978, 1979, 1980, 1988, 1990, 1991, 1996, 1999, 2006, 2009, 2017 } },
            { 7, new[] { 1972, 1981, 1982, 1983, 1985, 1992, 1993, 1994, 1997, 2012, 2015 } },
        };
        /// <summary>
        /// Canonical layout, e.g. 20240315P0902045: year, month, day, half, hour, minute,
        /// three-digit second.
        /// </summary>
        private static readonly Regex Key = new Regex(@"^(\d{4})(\d{2})(\d{2})([AP])(\d{2})(\d{2})(\d{3})$");
        /// <summary>
        /// Alternate layout, e.g. 202403150902045PM, with a two- or three-digit second.
        /// </summary>
        private static readonly Regex Original = new Regex(@"^(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2,3})([AP])M$");

        private static long Div(long a, long b)
        {
            // Truncates toward zero, which equals floor here because every operand stays
            // non-negative for years 1753 to 9999.
            return a / b;
        }

        public static bool psí1103r1_leap_year(long y)
        {
            return y % 4 == 0 && y % 100 != 0 || y % 400 == 0;
        }

        private static long DaysInMonth(long y, long m)
        {
            return m == 2 ? (psí1103r1_leap_year(y) ? 29 : 28) : (m == 4 || m == 6 || m == 9 || m == 11 ? 30 : 31);
        }

        public static long psí1103r1_julian_day_number(long y, long m, long d)
        {
            // a is 1 for January and February, so the year counts from March and the leap day
            // falls at its end; 2000-01-01 gives 2451545.
            long a = Div(14 - m, 12), b = y + 4800 - a, c = m + 12 * a - 3;
            return d + Div(153 * c + 2, 5) + 365 * b + Div(b, 4) - Div(b, 100) + Div(b, 400) - 32045;
        }

        private static (long y, long m, long d) DateFromJdn(long j)
        {
            // Inverse of julian_day_number: 2451545 gives (2000, 1, 1).
            long a = j + 32044, b = Div(4 * a + 3, 146097), c = a - Div(146097 * b, 4), d = Div(4 * c + 3, 1461), e = c - Div(1461 * d, 4), f = Div(5 * e + 2, 153);
            return (100 * b + d - 4800 + Div(f, 10), f + 3 - 12 * Div(f, 10), e - Div(153 * f + 2, 5) + 1);
        }

        private static long StellarCount(long j)
        {
            // floor(j × 0.098903691), so the count rises by at most one per day, on roughly one
            // day in ten.
            return Div(j * 98903691, 1000000000);
        }

        public static bool psí1103r1_stellar_second(long j)
        {
            return StellarCount(j) > StellarCount(j - 1);
        }

        public static bool psí1103r1_official_leap_second(long y, long m, long d)
        {
            return d == 1 && LeapSecondDays.TryGetValue((int)m, out int[] years) && years.Contains((int)y);
        }

        public static long psí1103r1_last_minute(long j)
        {
            (long y, long m, long d) = DateFromJdn(j);
            // The final slot covers the last four minutes, 240 seconds, plus one for each extra
            // second of the day, so 240 to 242.
            return 240 + (psí1103r1_stellar_second(j) ? 1 : 0) + (psí1103r1_official_leap_second(y, m, d) ? 1 : 0);
        }

        public static long psí1103r1_day_length(long j)
        {
            // 86160 is 23 h 56 min, the seconds before the final slot, so a plain day has 86400.
            return 86160 + psí1103r1_last_minute(j);
        }

        /// <summary>
        /// Returns null on null, on text matching neither layout, on a year outside 1753–9999, an
        /// impossible date or an out-of-range field; c is 1 for A 00 01 001.
        /// </summary>
        private static (long j, long c)? Fields(string stamp)
        {
            if (stamp == null) return null;
            long y, m, d, n, t, u;
            string offset;
            Match match = Key.Match(stamp);
            if (match.Success)
            {
                y = long.Parse(match.Groups[1].Value);
                m = long.Parse(match.Groups[2].Value);
                d = long.Parse(match.Groups[3].Value);
                offset = match.Groups[4].Value;
                n = long.Parse(match.Groups[5].Value);
                t = long.Parse(match.Groups[6].Value);
                u = long.Parse(match.Groups[7].Value);
            }
            else
            {
                match = Original.Match(stamp);
                if (!match.Success) return null;
                y = long.Parse(match.Groups[1].Value);
                m = long.Parse(match.Groups[2].Value);
                d = long.Parse(match.Groups[3].Value);
                n = long.Parse(match.Groups[4].Value);
                t = long.Parse(match.Groups[5].Value);
                offset = match.Groups[7].Value;
                string load = match.Groups[6].Value;
                u = long.Parse(load);
                // A three-digit second must be at least 100, so 059 is rejected while 59 is
                // accepted.
                if (load.Length == 3 && u < 100) return null;
            }
            if (y < 1753 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DaysInMonth(y, m)) return null;
            // Minute and second are one-based, so zero is rejected.
            if (n > 11 || t < 1 || t > 60 || u < 1) return null;
            long j = psí1103r1_julian_day_number(y, m, d), c;
            // Minutes 57 to 60 of P 11 merge into minute 57 with seconds up to last_minute, and P
            // 11 58 or later is rejected; P 11 57 241 on a day with one extra second gives c =
            // 86401.
            if (offset == "P" && n == 11 && t >= 57)
            {
                if (t != 57 || u > psí1103r1_last_minute(j)) return null;
                c = 86160 + u;
            }
            else
            {
                if (u > 60) return null;
                // E.g. P 09 02 045 gives 43200 + 32400 + 60 + 45 = 75705.
                c = (offset == "P" ? 43200 : 0) + n * 3600 + (t - 1) * 60 + u;
            }
            return (j, c);
        }

        /// <summary>
        /// Throws when the date leaves 1753–9999 or c is outside 1 .. day_length(j).
        /// </summary>
        private static string Stamp(long j, long c)
        {
            (long y, long m, long d) = DateFromJdn(j);
            if (y < 1753 || y > 9999 || c < 1 || c > psí1103r1_day_length(j)) throw new ArgumentOutOfRangeException(j + ":" + c);
            string o = c <= 43200 ? "A" : "P";
            // q is the zero-based second within the half day.
            long q = o == "A" ? c - 1 : c - 43201, n, t, u;
            // 42960 is 11 × 3600 + 56 × 60, where P 11 57 starts: c = 86161 gives q = 42960 and
            // second 001.
            if (o == "P" && q >= 42960) { n = 11; t = 57; u = q - 42959; }
            else { n = Div(q, 3600); t = Div(q % 3600, 60) + 1; u = q % 60 + 1; }
            return y.ToString("0000", CultureInfo.InvariantCulture) + m.ToString("00", CultureInfo.InvariantCulture) + d.ToString("00", CultureInfo.InvariantCulture) + o + n.ToString("00", CultureInfo.InvariantCulture) + t.ToString("00", CultureInfo.InvariantCulture) + u.ToString("000", CultureInfo.InvariantCulture);
        }

        private static (long j, long c) Normalise(long j, long c)
        {
            long span;
            // Each pass uses that day's own length and moves one day, so the loop count grows with
            // the distance.
            while (c > (span = psí1103r1_day_length(j))) { c -= span; j += 1; }
            while (c < 1) { j -= 1; c += psí1103r1_day_length(j); }
            return (j, c);
        }

        public static bool psí1103r1_not_accepted(string stamp)
        {
            return Fields(stamp) == null;
        }

        public static string psí1103r1_sort_key(string stamp)
        {
            (long j, long c)? values = Fields(stamp);
            if (values == null) throw new ArgumentException(stamp);
            // Both layouts map to the same fixed-width key, and with A sorting before P, ordinal
            // string order follows time order.
            return Stamp(values.Value.j, values.Value.c);
        }

        public static string psí1103r1_now()
        {
            // The system clock has no extra seconds, so c never exceeds 86400 and the final slot
            // reaches second 240 at most.
            DateTime now = DateTime.UtcNow.AddHours(9);
            return Stamp(psí1103r1_julian_day_number(now.Year, now.Month, now.Day), now.Hour * 3600L + now.Minute * 60L + now.Second + 1L);
        }

        public static string psí1103r1_add(string stamp, long n, string unit)
        {
            (long j, long c)? parsed = Fields(stamp);
            if (parsed == null) throw new ArgumentException(stamp);
            long j = parsed.Value.j, c = parsed.Value.c;
            switch (unit)
            {
                case "SEC": c += n; break;
                case "MIN": c += n * 60; break;
                case "HRS": c += n * 3600; break;
                // c is kept, so if it exceeds the target day's length Normalise carries the excess
                // on: second 86401 moved onto an 86400-second day becomes second 1 of the next
                // day.
                case "DAYS": j += n; break;
                default: throw new ArgumentException(unit);
            }
            (j, c) = Normalise(j, c);
            return Stamp(j, c);
        }

        private static long LeapDaysBefore(long j)
        {
            int count = 0;
            foreach (KeyValuePair<int, int[]> item in LeapSecondDays)
                foreach (int y in item.Value)
                    if (psí1103r1_julian_day_number(y, item.Key, 1) < j) count += 1;
            return count;
        }

        private static long SecondsBefore(long j)
        {
            // Seconds from a fixed origin to the start of day j; SecondsBefore(j + 1) −
            // SecondsBefore(j) equals day_length(j).
            return 86400 * j + StellarCount(j - 1) + LeapDaysBefore(j);
        }

        public static long? psí1103r1_diff(string from, string to)
        {
            (long j, long c)? left = Fields(from), right = Fields(to);
            // Positive when to is later, null if either stamp is not accepted.
            return left == null || right == null ? (long?)null : SecondsBefore(right.Value.j) - SecondsBefore(left.Value.j) + right.Value.c - left.Value.c;
        }
    }
}
