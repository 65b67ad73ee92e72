/*
 * Command-line example that opens the URL in a shared browser sized 800x300 and waits for the page
 * to load. When a keyword is given, it sets up a response capture and then reloads the page. It
 * prints the HTML length, frame count, cookies, the scroll result and an optional CSS check, then
 * saves the HTML. Exit code is 1 without arguments, 2 if loading does not finish, otherwise 0.
 */
using System;
using System.Drawing;
using System.IO;

using bstcs.Util;
using dravoza.Helper;

namespace dravoza.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: example.exe <url> [css selector] [keyword]");
                return 1;
            }

            string url = args[0];
            // Missing optional arguments become empty strings, which IsTrue later treats as not
            // given.
            string css = args.Length > 1 ? args[1] : "";
            string keyword = args.Length > 2 ? args[2] : "";

            var browser = UniqWebBrowser.GetRef(url).GetBrowser();
            browser.Size = new Size(800, 300);
            var engine = new EngineControl(browser);
            if (!engine.WaitLoadFinished(url))
            {
                return 2;
            }

            var pcap = PcapFiddler.GetRef();
            if (keyword.IsTrue())
            {
                pcap.engine_control = engine;
                // The capture is configured before Reload, so it is already in place for the
                // reloaded page.
                pcap.SetRespCaptuer(keyword);
                engine.Reload();
                engine.WaitS(2);
            }

            string html = engine.get_html();
            Console.WriteLine($"html: {html.Length} chars, frames: {engine.GetFrameCount()}");
            Console.WriteLine("cookies: " + engine.GetCookieStr());
            Console.WriteLine("scroll_to_bottom: " + engine.scroll_to_bottom());
            if (css.IsTrue())
            {
                Console.WriteLine($"exist_css({css}): {engine.exist_css(css)}");
            }

            pcap.SaveHtml(html);
            Console.WriteLine("saved under " + Path.GetFullPath(pcap.strSaveRoot));
            return 0;
        }
    }
}
