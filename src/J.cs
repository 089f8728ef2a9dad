/*
 * Reads and builds the loosely typed JSON values that JavaScriptSerializer produces. Callers walk
 * a reply with Get, Str and Num, which give null when the shape is wrong, and turn objects back
 * into text with Text.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Hub
{
    /// <summary>
    /// JSON values as JavaScriptSerializer gives them: Dictionary&lt;string, object&gt;, arrays,
    /// numbers, string, bool and null.
    /// </summary>
    internal static class J
    {
        public static object Get(object o, string key)
        {
            return o is Dictionary<string, object> d && d.TryGetValue(key, out object v) ? v : null;
        }

        public static string Str(object o)
        {
            return o as string;
        }

        public static double? Num(object o)
        {
            // Only these four boxed types count as numbers, so a numeric string or a float gives
            // null.
            return o is int || o is long || o is decimal || o is double ? Convert.ToDouble(o) : (double?)null;
        }

        public static Dictionary<string, object> O(params object[] pairs)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            // Keys and values alternate. A trailing key with no value is dropped, and a repeated
            // key keeps its last value.
            for (int i = 0; i + 1 < pairs.Length; i += 2) o[(string)pairs[i]] = pairs[i + 1];
            return o;
        }

        public static bool Truthy(object o)
        {
            return !(o == null || false.Equals(o) || Num(o) == 0 || "".Equals(o));
        }

        public static object Parse(string text)
        {
            // Text that is not JSON gives null.
            try { return new JavaScriptSerializer().DeserializeObject(text); } catch (Exception) { return null; }
        }

        public static string Text(object o)
        {
            return new JavaScriptSerializer().Serialize(o);
        }
    }
}
