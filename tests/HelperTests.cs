/*
 * Tests dravoza's helpers: property storage on ChromiumWebBrowser, cookie conversions, response
 * capture through PcapFiddler and KeywordCapRequestHandler, and HTML saving. Both capture tests
 * load /fetch from Site, whose script requests /other and then POSTs to /api/data. They check what
 * arrives either on the console or through RespCaptured. ConsoleOf swaps Console.Out for the
 * length of one job so that printed output can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using CefSharp;
using CefSharp.WinForms;
using dravoza;
using dravoza.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// Returns what job wrote to the console. The synchronized writer keeps writes from other
    /// threads, such as capture callbacks, from interleaving, and finally restores the old writer
    /// even if job throws.
    /// </summary>
    static string ConsoleOf(Action job)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(sw));
        try
        {
            job();
        }
        finally
        {
            Console.SetOut(old);
        }
        return sw.ToString();
    }

    [Fact]
    public void BrowserProperties()
    {
        var browser = new ChromiumWebBrowser("");
        Assert.True(browser.SetProperty("k", 1));
        Assert.True(browser.ExistProperty("k"));
        Assert.Equal(1, browser.GetProperty("k"));
        Assert.True(browser.RemoveProperty("k"));
        Assert.False(browser.ExistProperty("k"));
        Assert.Equal("def", browser.GetProperty("k", "def"));

        Assert.True(browser.SetOnlyProperty("x"));
        Assert.Equal("x", browser.GetOnlyProperty());
        browser.SetFingerPrint(EBrowserFingerPrint.eBrowserFingerPrint3);
        Assert.Equal(EBrowserFingerPrint.eBrowserFingerPrint3, browser.GetFingerPrint());
        Assert.Equal(EBrowserFingerPrint.eBrowserFingerPrint0, new ChromiumWebBrowser("").GetFingerPrint());
        // PrintUserData is checked by its printed text, which must list the only-property set
        // above.
        Assert.Contains("--> key=only, value=x", ConsoleOf(browser.PrintUserData));

        // Null or empty keys are refused: setting, checking and removing give false, and reading
        // gives the default.
        Assert.False(browser.SetProperty(null, 1));
        Assert.False(browser.SetProperty("", 1));
        Assert.Equal("def", browser.GetProperty("", "def"));
        Assert.False(browser.ExistProperty(null));
        Assert.False(browser.RemoveProperty(""));
    }

    [Fact]
    public void CookieConversions()
    {
        var ck = new Cookie { Name = "sid", Value = "abc", Domain = "127.0.0.1", Path = "/", Secure = true, HttpOnly = true, Expires = new DateTime(2030, 1, 2, 3, 4, 5) };
        var ex = ck.ToCookieEx();
        Assert.Equal("abc", ex.Value);
        // Expires must survive the conversion unchanged, including its DateTime value.
        Assert.Equal(ck.Expires, ex.Expires);

        JObject jo = ck.GetJObject();
        Assert.Equal("sid", (string)jo["Name"]);
        // Dumps must serialize to the same JSON as GetJObject.
        Assert.True(JToken.DeepEquals(jo, JObject.Parse(ck.Dumps())));

        foreach (var back in new[] { CookieEx.GetCookie(ex), CookieEx.GetCookie(jo) })
        {
            Assert.Equal(new object[] { "sid", "abc", "127.0.0.1", "/", true, true, ck.Expires },
                new object[] { back.Name, back.Value, back.Domain, back.Path, back.Secure, back.HttpOnly, back.Expires });
        }

        // A null Expires in the JSON must come back as null, not as a default date.
        jo["Expires"] = null;
        Assert.Null(CookieEx.GetCookie(jo).Expires);
    }

    [Fact]
    public void PcapFiddlerPrintsMatchingResponses()
    {
        var engine = Site.NewEngine();
        var fiddler = PcapFiddler.GetRef();
        fiddler.engine_control = engine;
        fiddler.SetRespCaptuer("api/data");
        // GetOrAdd gives 0 if /api/data was never requested, since Hits holds only paths already
        // served.
        int before = Site.Hits.GetOrAdd("/api/data", 0);
        var output = ConsoleOf(() =>
        {
            Assert.True(engine.WaitLoadFinished(Site.Url("/fetch")));
            Site.WaitFor(() => Site.Hits["/api/data"] > before);
            // Gives the printing callback time to run after the server has seen the hit.
            engine.WaitS(1);
        });
        Assert.Contains("捕获到响应： " + Site.Url("/api/data?x=1"), output);
        // Only the filter's path matches, so /other, fetched first, must print nothing.
        Assert.DoesNotContain("捕获到响应： " + Site.Url("/other"), output);
    }

    [Fact]
    public void KeywordCapRequestHandlerCapturesResponseAndPostData()
    {
        var engine = Site.NewEngine();
        // In the regex "d.ta" the dot matches the "a" of "data", and the alternation also captures
        // /other, so two responses are expected.
        var handler = new KeywordCapRequestHandler("api/d.ta|other");
        var got = new List<object[]>();
        handler.RespCaptured += (mime, url, request, response, body) => got.Add(new object[] { mime, url, request, response, body });
        engine.GetBrowser().RequestHandler = handler;

        Assert.True(engine.WaitLoadFinished(Site.Url("/fetch")));
        // Waits for both captures; Single then picks the one that is not /other.
        Assert.True(Site.WaitFor(() => got.Count > 1));
        var cap = got.Single(c => (string)c[1] != Site.Url("/other"));
        Assert.Equal("application/json", cap[0]);
        Assert.Equal(Site.Url("/api/data?x=1"), cap[1]);
        Assert.Equal("POST", ((IRequest)cap[2]).Method);
        Assert.Equal("a=1&b=2", CefHelper.GetPostData((IRequest)cap[2]));
        // /other is fetched without a body, so its post data must read as an empty string.
        Assert.Equal("", CefHelper.GetPostData((IRequest)got.Single(c => (string)c[1] == Site.Url("/other"))[2]));
        Assert.Equal(200, ((IResponse)cap[3]).StatusCode);
        Assert.Equal("{\"ok\":1}", Encoding.UTF8.GetString((byte[])cap[4]));
    }

    [Fact]
    public void SaveHtmlMakesItsFolder()
    {
        var fiddler = PcapFiddler.GetRef();
        // A fresh GUID folder with a "sub" folder that doesn't exist yet, so SaveHtml has to
        // create both.
        fiddler.strSaveRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub");
        fiddler.SaveHtml("<p>saved</p>");
        var file = Directory.GetFiles(fiddler.strSaveRoot).Single();
        Assert.EndsWith(".html", file);
        Assert.Contains("<p>saved</p>", File.ReadAllText(file));
    }
}
