/*
 * Stateless static helpers for the add-on. They cover Unix-millisecond time, pair keys, identifier
 * and text cleanup, mapping currency names to ISO codes, access-code normalization, and conversion
 * between wall-clock times and UTC milliseconds.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public static class Helpers
    {
        public const string LiveBaseUrl = "https://portal.example";
        // Characters that are easy to misread are missing.
        public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The length prefix keeps apart pairs that concatenate to the same text: ("ab","c") gives
        /// 2:abc and ("a","bc") gives 1:abc. A null first string counts as length 0.
        /// </summary>
        public static string PairKey(string first, string second)
        {
            return (first ?? "").Length.ToString(CultureInfo.InvariantCulture) + ":" + first + second;
        }

        /// <summary>
        /// Printable ASCII without spaces, 1 to 80 characters long, is returned unchanged. Anything
        /// else, including empty or null, becomes h: plus the first 20 bytes of its UTF-8 SHA-256
        /// as 40 lowercase hex digits, 42 characters in all.
        /// </summary>
        public static string SafeId(string raw)
        {
            raw = raw ?? "";
            if (Regex.IsMatch(raw, @"\A[\x21-\x7e]{1,80}\z")) return raw;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder builder = new StringBuilder("h:");
                for (int i = 0; i < 20; i++)
                    builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Drops control characters and trims, then cuts to limit and trims again. A trailing lone
        /// high surrogate is removed, so the result can be shorter than limit. Null gives an empty
        /// string.
        /// </summary>
        public static string Cut(string raw, int limit)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in raw ?? "")
                if (!char.IsControl(c)) builder.Append(c);
            string text = builder.ToString().Trim();
            if (text.Length > limit) text = text.Substring(0, limit).TrimEnd();
            if (text.Length > 0 && char.IsHighSurrogate(text[text.Length - 1]))
                text = text.Substring(0, text.Length - 1);
            return text;
        }

        public static string Cut64(string raw)
        {
            return Cut(raw, 64);
        }

        public static long Cents(decimal amount)
        {
            // Rounds half away from zero, so 1.005 becomes 101 and -1.005 becomes -101.
            return (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Accepts either an ISO code or a spelled-out enum name. Matching is case-sensitive, and
        /// any other text, including null, yields null.
        /// </summary>
        public static string CurrencyIso(string raw)
        {
            switch (raw)
            {
                case "UsDollar":
                case "USD":
                    return "USD";
                case "CAD":
                case "CanadianDollar":
                    return "CAD";
                case "EUR":
                case "Euro":
                    return "EUR";
                case "GBP":
                case "BritishPound":
                    return "GBP";
                case "AUD":
                case "AustralianDollar":
                    return "AUD";
                case "CHF":
                case "SwissFranc":
                    return "CHF";
                case "NZD":
                case "NewZealandDollar":
                    return "NZD";
                default:
                    return null;
            }
        }

        public static bool NormalizeCode(string raw, out string code)
        {
            // Uppercases the input and strips whitespace and hyphens. A 10-character result
            // starting with ZK loses that prefix, so zk-abcd-2345 becomes ABCD2345. On false, code
            // still holds the cleaned text.
            code = Regex.Replace((raw ?? "").ToUpperInvariant(), @"[\s-]", "");
            if (code.Length == 10 && code.StartsWith("ZK", StringComparison.Ordinal))
                code = code.Substring(2);
            if (code.Length != 8) return false;
            foreach (char c in code)
                if (CodeAlphabet.IndexOf(c) < 0) return false;
            return true;
        }

        public static bool TryToUtcMs(DateTime time, TimeZoneInfo ntZone, out long milliseconds)
        {
            // Forcing Unspecified makes ConvertTimeToUtc read the value as wall time in the given
            // zone, instead of rejecting a Local or Utc kind that disagrees with that zone.
            DateTime unspecified = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            try
            {
                // A null zone falls back to the machine's local zone. ConvertTimeToUtc throws
                // ArgumentException for a wall time that does not exist in the zone, such as one
                // inside a daylight-saving gap.
                milliseconds = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(unspecified, ntZone ?? TimeZoneInfo.Local)).ToUnixTimeMilliseconds();
                return true;
            }
            catch (ArgumentException)
            {
                // Retries in the local zone. Only when that also fails does the method return
                // false with 0.
                try
                {
                    milliseconds = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(unspecified, TimeZoneInfo.Local)).ToUnixTimeMilliseconds();
                    return true;
                }
                catch (ArgumentException)
                {
                    milliseconds = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives the calendar date of the instant in the given zone as yyyy-MM-dd with invariant
        /// digits.
        /// </summary>
        public static string LocalDate(long ms, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
