/*
 * Helpers for reading replies deserialized by JavaScriptSerializer, where objects arrive as
 * string-keyed dictionaries and arrays as object arrays. The file also holds display formatting
 * and the exception type that carries a status code. Every reader tolerates a missing key or input
 * that isn't an object, returning null, an empty string, false or zero.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Aldalix
{
    internal static class J
    {
        internal static object Get(object o, string key)
        {
            IDictionary<string, object> source = o as IDictionary<string, object>;
            object value;
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        internal static string Text(object o, string key)
        {
            // A missing value gives an empty string, and numbers are formatted with the invariant
            // culture.
            return System.Convert.ToString(Get(o, key), CultureInfo.InvariantCulture) ?? "";
        }

        internal static bool Flag(object o, string key)
        {
            // Only a real JSON boolean counts. The string "true" or the number 1 gives false.
            return Get(o, key) is bool && (bool)Get(o, key);
        }

        internal static long Num(object o, string key)
        {
            long value;
            // Parses the invariant text form: 42 or "42" gives 42, while 4.5, other text or a
            // missing key gives 0.
            return long.TryParse(Text(o, key), out value) ? value : 0;
        }

        internal static object[] Rows(object o) { return o as object[] ?? new object[0]; }

        internal static string Time(string iso)
        {
            System.DateTimeOffset moment;
            // Timestamps without an offset are taken as UTC and then shown at a fixed +08:00
            // offset. Input that fails to parse shows a dash.
            return System.DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out moment)
                ? moment.ToOffset(System.TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : "—";
        }

        internal static string Or(string s, string fallback)
        {
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }

        internal static string Brief(string raw)
        {
            // Keeps the last ten characters, so ABCDEFGHIJKL becomes …CDEFGHIJKL.
            return raw.Length <= 10 ? raw : "…" + raw.Substring(raw.Length - 10);
        }

        internal static string Dir(string mode)
        {
            // Any value other than in or out, including null, gets the third label.
            return mode == "in" ? "入库" : mode == "out" ? "出库" : "退货核验";
        }

        /// <summary>
        /// Matches a number pair such as 31.2, 121.5, with an ASCII or full-width comma. The first
        /// number can't follow a digit, and the pair must be followed by whitespace, the end of the
        /// text, an opening bracket or ±.
        /// </summary>
        static readonly Regex Coordinates = new Regex(
            @"(?<!\d)[+-]?\d{1,3}(?:\.\d+)?\s*[,，]\s*[+-]?\d{1,3}(?:\.\d+)?(?=\s|$|[（(±])");

        internal static string Place(object o)
        {
            string value = Or(Text(o, "placeName"), Text(o, "place")).Trim();
            if (value.Length == 0) return "未获取";
            // A value that contains a coordinate pair is replaced by a generic
            // located-without-name label.
            return Coordinates.IsMatch(value) ? "已定位（暂无地名）" : value;
        }

        internal static JavaScriptSerializer Codec()
        {
            // Raises the reply size limit to 32 MiB and caps nesting at 40 levels.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 40 };
        }
    }

    internal sealed class Failure : System.Exception
    {
        internal readonly int Status;
        internal readonly object Details;
        internal Failure(string message, int status = 0, object data = null) : base(message)
        {
            Status = status;
            Details = data;
        }

        internal bool Uncertain
        {
            // Status 0 (the default when none is given), 408 and any 5xx count as uncertain. A 401
            // or 404 does not.
            get { return Status == 0 || Status >= 500 || Status == 408; }
        }
    }
}
