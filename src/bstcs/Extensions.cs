/*
 * Small Json.NET, string, list and int extensions for reading JSON fields with defaults and for
 * treating a string as true when it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace bstcs.Util
{
    public static class Extensions
    {
        public static string Dumps(this JToken jt)
        {
            return jt.ToString(Formatting.None);
        }

        public static string JoinBy(this List<string> ls, string sep)
        {
            return string.Join(sep, ls);
        }

        public static JArray ToJArray(this List<JObject> ls)
        {
            return new JArray(ls);
        }

        public static string GetStringValue(this JObject jo, string key, string def_val)
        {
            var jt = jo[key];
            // A missing key and an explicit JSON null both give def_val; a string token gives its
            // text without quotes, and a number 5 gives "5".
            return (jt == null || jt.Type == JTokenType.Null) ? def_val : jt.ToString();
        }

        public static bool GetBoolValue(this JObject jo, string key, bool def_val)
        {
            var jt = jo[key];
            // Value<bool> converts the token, so a string such as "abc" throws instead of falling
            // back to def_val.
            return (jt == null || jt.Type == JTokenType.Null) ? def_val : jt.Value<bool>();
        }

        public static bool IsTrue(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        public static bool IsFalse(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsTrue(this bool b)
        {
            return b;
        }

        // js的数字可能带小数
        public static int ToInt(this object o)
        {
            // The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3; a null object
            // converts to 0.
            return (int)Convert.ToDouble(o);
        }

        public static IEnumerable<int> Range(this int n)
        {
            // Yields 0 to n-1, so 3 gives 0, 1, 2; a negative n throws
            // ArgumentOutOfRangeException.
            return Enumerable.Range(0, n);
        }
    }
}
