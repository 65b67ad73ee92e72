/*
 * Converts a CefSharp Cookie to CookieEx, then to a JObject through ModelHelper.ToJObject, or to
 * text through the Dumps extension.
 */
using bstcs.Util;

using Newtonsoft.Json.Linq;

using CefSharp;

namespace dravoza
{
    public static class Cookie_Extensions
    {
        public static CookieEx ToCookieEx(this Cookie ck)
        {
            return new CookieEx() {
                Name = ck.Name,
                Value = ck.Value,
                Domain = ck.Domain,
                Path = ck.Path,
                Secure = ck.Secure,
                HttpOnly = ck.HttpOnly,
                Expires = ck.Expires
            };
        }

        /// <summary>
        /// EngineControl calls this to turn each collected cookie into JSON.
        /// </summary>
        public static JObject GetJObject(this Cookie ck)
        {
            return ModelHelper.ToJObject(ToCookieEx(ck));
        }

        public static string Dumps(this Cookie ck)
        {
            return GetJObject(ck).Dumps();
        }
    }
}
