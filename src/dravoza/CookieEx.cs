/*
 * Serializable copy of a CefSharp Cookie with the same seven fields. It has two factories that
 * build a CefSharp.Cookie, one from a CookieEx and one from a JSON object.
 */
using bstcs.Util;

using Newtonsoft.Json.Linq;

namespace dravoza
{
    [System.Serializable]
    public class CookieEx
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public System.DateTime? Expires { get; set; }

        public static CefSharp.Cookie GetCookie(CookieEx exObj)
        {
            return new CefSharp.Cookie() {
                Name = exObj.Name,
                Value = exObj.Value,
                Domain = exObj.Domain,
                Path = exObj.Path,
                Secure = exObj.Secure,
                HttpOnly = exObj.HttpOnly,
                Expires = exObj.Expires
            };
        }

        /// <summary>
        /// Missing string keys fall back to an empty string and missing bool keys to false. Expires
        /// is parsed only when its token is not JSON null. An object with no Expires key at all
        /// gives a null token, and reading its Type throws. The text must be parseable by
        /// DateTime.Parse under the current culture.
        /// </summary>
        public static CefSharp.Cookie GetCookie(JObject jsnCK)
        {
            var ck = new CefSharp.Cookie();
            ck.Name = jsnCK.GetStringValue("Name", "");
            ck.Value = jsnCK.GetStringValue("Value", "");
            ck.Domain = jsnCK.GetStringValue("Domain", "");
            ck.Path = jsnCK.GetStringValue("Path", "");
            ck.Secure = jsnCK.GetBoolValue("Secure", false);
            ck.HttpOnly = jsnCK.GetBoolValue("HttpOnly", false);

            if (jsnCK["Expires"].Type != JTokenType.Null)
            {
                ck.Expires = System.DateTime.Parse(jsnCK.GetStringValue("Expires", ""));
            }

            return ck;
        }
    }
}
