/*
 * Assorted helpers: a GBK encoding, object-to-JSON conversion, timestamp strings for file names,
 * directory helpers and a lazily created singleton base per type.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json.Linq;

namespace bstcs.Util
{
    public static class MyEncoding
    {
        /// <summary>
        /// Code page 936: where code-page encodings are not registered, this throws on first use of
        /// the class.
        /// </summary>
        public static readonly Encoding GBK = Encoding.GetEncoding(936);
    }

    public static class ModelHelper
    {
        public static JObject ToJObject(object obj)
        {
            return JObject.FromObject(obj);
        }
    }

    public static class DateTimeEx
    {
        public static string GetFileTime()
        {
            // Runs from the four-digit year down to milliseconds, so names built from it sort by
            // time as plain strings.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        }
    }

    public static class DiskObject
    {
        public static void MakeDir(string dir)
        {
            // Also creates missing parent folders, and does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
        }
    }

    public static class FileSystemEx
    {
        public static string GetOnlyPath(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }

    public class SingleBase<T> where T : class, new()
    {
        private static T _instance = null;

        /// <summary>
        /// Each closed SingleBase&lt;T&gt; has its own static field, so every T gets one instance,
        /// created on the first call.
        /// </summary>
        public static T GetRef()
        {
            if (_instance == null) {
                _instance = new T();
            }

            return _instance;
        }
    }
}
