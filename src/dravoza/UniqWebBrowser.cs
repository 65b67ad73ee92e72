/*
 * Holds one process-wide ChromiumWebBrowser, created on the first GetRef call. Later calls reuse
 * it and navigate it to the new address when target_url passes IsTrue.
 */
using bstcs.Util;

using CefSharp.WinForms;

namespace dravoza
{
    public class UniqWebBrowser
    {
        private static UniqWebBrowser _instance = null;

        ChromiumWebBrowser _browser = null;

        private UniqWebBrowser(string target_url)
        {
            _browser = new ChromiumWebBrowser(target_url);
        }

        public static UniqWebBrowser GetRef(string target_url)
        {
            if (_instance == null) {
                // On the first call the URL goes straight to the constructor, without the IsTrue
                // check applied on later calls.
                _instance = new UniqWebBrowser(target_url);
            } else {
                if (target_url.IsTrue())
                {
                    _instance._browser.Load(target_url);
                }
            }

            return _instance;
        }

        public ChromiumWebBrowser GetBrowser()
        {
            return _browser;
        }
    }
}
