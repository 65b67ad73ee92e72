using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

using dravoza;
using Xunit;

public class EngineControlTests
{
    [Fact]
    public void WaitLoadFinished_OpenUrl_Reload_GetUrl()
    {
        var engine = Site.Loaded("/");
        Assert.Equal(Site.Url("/"), engine.GetUrl());

        engine.OpenUrl(Site.Url("/child"));
        Assert.Contains("child text", engine.GetPageSource());
        Assert.Equal(Site.Url("/child"), engine.GetUrl());

        // Hits counts requests the server received, so the reload is proven by the count rising
        // rather than by page text, which would not change.
        int hits = Site.Hits["/child"];
        engine.Reload();
        Assert.True(Site.WaitFor(() => Site.Hits["/child"] > hits));

        // /slow sleeps 3 s before answering, so a limit of 500 must run out and report false.
        Assert.False(Site.NewEngine().WaitLoadFinished(Site.Url("/slow"), 500));

        // the frame ends first; the page ends after /slow's 3 s
        var sw = Stopwatch.StartNew();
        Assert.True(Site.NewEngine().WaitLoadFinished(Site.Url("/late")));
        // Over 2500 ms shows the wait did not stop at the iframe's earlier load end but held on
        // until the main frame, delayed by the /slow image, finished.
        Assert.True(sw.ElapsedMilliseconds > 2500);
    }

    [Fact]
    public void PageAndFrameHtml()
    {
        var engine = Site.Loaded("/");
        Assert.Contains("<p id=\"yes\">hi</p>", engine.get_html());
        Assert.Contains("<p id=\"yes\">hi</p>", engine.GetPageSource2());

        var ids = engine.GetFrameIdList();
        // The root page holds one iframe, so there are two frames: the main one and /child.
        Assert.Equal(2, engine.GetFrameCount());
        long main = engine.GetMainFrameId();
        Assert.Contains(main, ids);
        Assert.Contains("child text", engine.GetFrameHtml(ids.Single(id => id != main)));
        // -2 names no frame, and the result must be an empty string rather than an exception.
        Assert.Equal("", engine.GetFrameHtml(-2));

        var all = engine.GetAllFramHtml();
        Assert.Contains("child text", all);
        Assert.Contains("<p id=\"yes\">hi</p>", all);
    }

    [Fact]
    public void CookiesOfTheLoadedPage()
    {
        var engine = Site.Loaded("/cookie");
        // Cookies are visited on a task that runs after the call returns, so the count is polled
        // until both Set-Cookie values from /cookie have arrived.
        Assert.True(Site.WaitFor(() => engine.GetCookieDct().Count == 2));
        Assert.Contains("sid=abc", engine.GetCookieStr());
        Assert.Contains("user=bob", engine.GetCookieStr());
        Assert.Equal("abc", engine.GetCookieDct()["sid"]);
        Assert.Equal("bob", (string)engine.GetCookieJson()["user"]);
        Assert.Equal("127.0.0.1", engine.GetCookieList().Single(c => c.Name == "sid").Domain);
        Assert.Equal("abc", (string)engine.GetCookieJArray().Single(c => (string)c["Name"] == "sid")["Value"]);
        Assert.Contains("\"Name\":\"user\",\"Value\":\"bob\"", engine.GetCookieDumps());
    }

    [Fact]
    public void ExecuteJavaScript()
    {
        var engine = Site.Loaded("/");
        engine.ExecuteJavaScriptNoResp("window.answer = 41 + 1");
        var resp = engine.ExecuteJavaScriptWithResp("window.answer");
        Assert.True(resp.Success);
        // The stored JS number comes back as the boxed int 42, not a double, since whole numbers
        // that fit Int32 are returned as int.
        Assert.Equal(42, resp.Result);

        var failed = engine.ExecuteJavaScriptWithResp("throw new Error('boom')");
        Assert.False(failed.Success);
        Assert.Contains("boom", failed.Message);
    }

    [Fact]
    public void Scrolling()
    {
        var engine = Site.Loaded("/tall");
        int max = engine.get_scroll_max_pos();
        // The /tall body is styled 3000px high, the value expected as the maximum.
        Assert.Equal(3000, max);
        Assert.Equal(0, engine.get_scroll_cur_pos());
        Assert.Equal(1000, engine.scroll_to(1000));
        Assert.Equal(1200, engine.scroll_to_add(200));
        Assert.False(engine.is_arrived_bottom());
        Assert.Equal(0, engine.scroll_to_top());
        // From the top, two steps of 500 must end at 1000.
        Assert.Equal(1000, engine.scroll_multi_by_count(2, 500, 0));
        // #more is added once the page is scrolled past 1500
        Assert.InRange(engine.scroll_multi_by_css("#more", 500, 0), 1500, 2000);
        int bottom = engine.scroll_multi_to_end(2000, 5, 0);
        Assert.InRange(bottom, max - 300, max);
        Assert.True(engine.is_arrived_bottom());
        Assert.Equal(0, engine.scroll_to_top());
        Assert.Equal(bottom, engine.scroll_to_bottom());
        // Making the viewport taller after reaching the bottom, 300 to 600, must still count as
        // arrived at the bottom.
        engine.GetBrowser().Size = new Size(800, 600);
        Assert.True(engine.is_arrived_bottom());
    }

    [Fact]
    public void Clicks()
    {
        var engine = Site.Loaded("/");
        // Button #b sits at 100,100 on the root page and its onclick pushes event.isTrusted, so
        // the three calls here give the three entries checked next, in order.
        engine.click("#b");
        engine.wk_click("#b");
        engine.WkClick_ByJQuery("#b");
        // only the mouse gives a trusted click
        Assert.Equal("false,false,true", engine.ExecuteJavaScriptWithResp("clicks.join()").Result);
    }

    [Fact]
    public void CssChecks()
    {
        var engine = Site.Loaded("/");
        Assert.True(engine.exist_css("p#yes"));
        Assert.False(engine.exist_css("#no"));
        // These helpers are run through Site.Run, which waits for them on a pool task.
        Assert.True(Site.Run(() => engine.ExistCss("#yes")));
        Assert.False(Site.Run(() => engine.ExistCss("#no")));
        Assert.Equal("<p id=\"yes\">hi</p>", Site.Run(() => engine.GetSelectorOutHtml("#yes")));
        Assert.Equal("hi", Site.Run(() => engine.GetSelectorInnerHtml("#yes")));
        Assert.Equal("", Site.Run(() => engine.GetSelectorOutHtml("#no")));
        Assert.Equal("", Site.Run(() => engine.GetSelectorInnerHtml("#no")));
    }

    [Fact]
    public void UniqWebBrowserLoadsLaterUrlInTheSameBrowser()
    {
        var uniq = UniqWebBrowser.GetRef(Site.Url("/"));
        // A second GetRef with another URL returns the same instance and loads the new URL in it,
        // so the page then shows /child.
        Assert.Same(uniq, UniqWebBrowser.GetRef(Site.Url("/child")));
        var engine = new EngineControl(uniq.GetBrowser());
        Assert.Contains("child text", engine.get_html());
        Assert.Equal(Site.Url("/child"), engine.GetUrl());
    }
}
