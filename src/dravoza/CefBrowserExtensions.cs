/*
 * Stores arbitrary per-browser key/value data in a Hashtable kept in the ChromiumWebBrowser's Tag,
 * and joins a request's post body into one string. Every property method creates the Hashtable
 * first when Tag is null, so any of them can be the first call on a browser. If Tag already holds
 * some other kind of object, the cast throws. A null name or an empty string name is logged and
 * rejected before the table is touched. The "only" accessors and the fingerprint accessors are
 * thin wrappers that use fixed key names in the same table.
 */
using System;
using System.Collections;
using System.Text;

using CefSharp.WinForms;

using bstcs.Util;

namespace dravoza
{
    public static class CefBrowserExtensions
    {
        /// <summary>
        /// Key under which SetFingerPrint and GetFingerPrint share the fingerprint value in the Tag
        /// table.
        /// </summary>
        const string browser_finger_id = "browser_finger_id";

        public static bool SetOnlyProperty(this ChromiumWebBrowser browser, object attr_val)
        {
            return SetProperty(browser, "only", attr_val);
        }

        public static object GetOnlyProperty(this ChromiumWebBrowser browser, object def_val = null)
        {
            return GetProperty(browser, "only", def_val);
        }

        /// <summary>
        /// Adds or overwrites the entry, so a duplicate name replaces the old value and still
        /// returns true. A null value is stored as it is, and GetProperty then returns that null
        /// instead of its default.
        /// </summary>
        public static bool SetProperty(this ChromiumWebBrowser browser, object attr_name, object attr_val)
        {
            if (browser.Tag == null)
            {
                browser.Tag = new Hashtable();
            }

            if (attr_name == null) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            if (attr_name is string && (string)attr_name == "") {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            ((Hashtable)browser.Tag)[attr_name] = attr_val;
            return true;
        }

        /// <summary>
        /// Returns def_val when the name is null, empty or absent. The Contains check means a
        /// stored null comes back as null rather than being replaced by def_val.
        /// </summary>
        public static object GetProperty(this ChromiumWebBrowser browser, object attr_name, object def_val = null)
        {
            if (browser.Tag == null)
            {
                browser.Tag = new Hashtable();
            }

            if (attr_name == null) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return def_val;
            }

            if (attr_name is string && attr_name.Equals("")) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return def_val;
            }

            var ht = (Hashtable)browser.Tag;
            if (ht.Contains(attr_name))
            {
                return ht[attr_name];
            }

            return def_val;
        }

        public static bool ExistProperty(this ChromiumWebBrowser browser, object attr_name)
        {
            if (browser.Tag == null)
            {
                browser.Tag = new Hashtable();
            }

            if (attr_name == null) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            if (attr_name is string && attr_name.Equals("")) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            if (((Hashtable)browser.Tag).Contains(attr_name)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also returns true when the name is absent, so the result only says whether the name was
        /// valid, not whether an entry was removed.
        /// </summary>
        public static bool RemoveProperty(this ChromiumWebBrowser browser, object attr_name)
        {
            if (browser.Tag == null)
            {
                browser.Tag = new Hashtable();
            }

            if (attr_name == null) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            if (attr_name is string && attr_name.Equals("")) {
                DebugInfo.WriteRed("SetProperty属性名为空!");
                return false;
            }

            var ht = (Hashtable)browser.Tag;
            if (ht.Contains(attr_name)) {
                ht.Remove(attr_name);
            }

            return true;
        }

        /// <summary>
        /// Writes each entry to the console in the Hashtable's enumeration order, which is not
        /// insertion order.
        /// </summary>
        public static void PrintUserData(this ChromiumWebBrowser browser)
        {
            if (browser.Tag == null)
            {
                browser.Tag = new Hashtable();
            }

            foreach (DictionaryEntry p in (Hashtable)browser.Tag)
            {
                Console.WriteLine("--> key={0}, value={1}", p.Key, p.Value);
            }
        }

        public static void SetFingerPrint(this ChromiumWebBrowser browser, EBrowserFingerPrint eBrowserId)
        {
            SetProperty(browser, browser_finger_id, eBrowserId);
        }

        public static EBrowserFingerPrint GetFingerPrint(this ChromiumWebBrowser browser)
        {
            // Returns eBrowserFingerPrint0 when no fingerprint has been set. The cast throws if
            // the key holds a value of some other type.
            return (EBrowserFingerPrint) GetProperty(browser, browser_finger_id, EBrowserFingerPrint.eBrowserFingerPrint0);
        }
    }

    public class CefHelper
    {
        /// <summary>
        /// 获取提交数据
        /// </summary>
        public static string GetPostData(CefSharp.IRequest request, bool bUtf8 = true)
        {
            // A request with no post data gives an empty string rather than null.
            if (request.PostData == null) {
                return "";
            }

            var elements = request.PostData.Elements;
            StringBuilder poststr = new StringBuilder();

            foreach(var item in elements)
            {
                // Elements whose byte array is null or empty add nothing to the result.
                if (item.Bytes == null || item.Bytes.Length == 0) {
                    continue;
                }

                // Each element is decoded on its own, with UTF-8 or with MyEncoding.GBK when bUtf8
                // is false, and the pieces are appended with no separator.
                string postdata = bUtf8 ? System.Text.Encoding.UTF8.GetString(item.Bytes) : MyEncoding.GBK.GetString(item.Bytes);
                poststr.Append(postdata);
            }

            return poststr.ToString();
        }

    }
}
