/*
 * Runs a small HTTP server on a free loopback port and gives the tests helpers to make engines and
 * wait. Root's initializer picks the port and starts the server on first use of Site. Each request
 * is counted in Hits and answered from the fixed Pages table on a pool task. Test parallelization
 * is off for the whole assembly, so facts that share this server and Hits run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CefSharp.WinForms;
using dravoza;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// pages served from 127.0.0.1 for the tests
public static class Site
{
    /// <summary>
    /// Page bodies by path. The root page defines a minimal $ whose only member is offset(), and
    /// /tall adds #more once scrolled to 1500.
    /// </summary>
    static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
    {
        ["/"] = "<!DOCTYPE html><html><body><p id=\"yes\">hi</p>"
            + "<button id=\"b\" style=\"position:absolute;left:100px;top:100px;width:80px;height:30px\" onclick=\"clicks.push(event.isTrusted)\">b</button>"
            + "<iframe name=\"f1\" src=\"/child\"></iframe><script>var clicks = [];"
            + "function $(s) { return { offset: function() { var r = document.querySelector(s).getBoundingClientRect(); return { left: r.left + scrollX, top: r.top + scrollY }; } }; }"
            + "</script></body></html>",
        ["/child"] = "<!DOCTYPE html><p>child text</p>",
        ["/tall"] = "<!DOCTYPE html><body style=\"height:3000px\"><script>onscroll = function() {"
            + " if (scrollY >= 1500 && !document.getElementById('more')) { var d = document.createElement('div'); d.id = 'more'; document.body.appendChild(d); } };</script></body>",
        ["/cookie"] = "<!DOCTYPE html><p>cookie</p>",
        ["/fetch"] = "<!DOCTYPE html><script>fetch('/other').then(function() { return fetch('/api/data?x=1', { method: 'POST', body: 'a=1&b=2' }); });</script>",
        ["/api/data"] = "{\"ok\":1}",
        ["/other"] = "other",
        ["/slow"] = "<!DOCTYPE html><p>slow</p>",
        ["/late"] = "<!DOCTYPE html><iframe src=\"/child\"></iframe><img src=\"/slow\">",
    };

    /// <summary>
    /// Requests per path, counted before the response is written. A path appears only after its
    /// first request, so readers use GetOrAdd or wait first.
    /// </summary>
    public static readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
    static readonly string Root = Start();

    public static string Url(string path)
    {
        return Root + path.TrimStart('/');
    }

    static string Start()
    {
        // Binding port 0 lets the OS choose a free port, which is read and released so
        // HttpListener can take it.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
        tcp.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                // Each request gets its own pool task, so /slow's 3 s sleep does not hold up other
                // requests.
                Task.Run(() => Serve(ctx));
            }
        }) { IsBackground = true }.Start();
        return root;
    }

    static void Serve(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath;
        Hits.AddOrUpdate(path, 1, (k, n) => n + 1);
        if (path == "/slow")
        {
            Thread.Sleep(3000);
        }
        if (path == "/cookie")
        {
            ctx.Response.Headers.Add("Set-Cookie", "sid=abc; Path=/");
            ctx.Response.Headers.Add("Set-Cookie", "user=bob; Path=/");
        }
        string body;
        // Unknown paths get 404; body stays null after a failed TryGetValue, which the
        // empty-string fallback covers.
        ctx.Response.StatusCode = Pages.TryGetValue(path, out body) ? 200 : 404;
        // Paths under /api/ are sent as application/json, the MIME type the capture test expects.
        ctx.Response.ContentType = path.StartsWith("/api/") ? "application/json" : "text/html; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(body ?? "");
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    public static EngineControl NewEngine()
    {
        // 800 by 300, so the 3000px /tall page has room to scroll.
        return new EngineControl(new ChromiumWebBrowser("") { Size = new Size(800, 300) });
    }

    public static EngineControl Loaded(string path)
    {
        var engine = NewEngine();
        Assert.True(engine.WaitLoadFinished(Url(path)));
        return engine;
    }

    public static bool WaitFor(Func<bool> done)
    {
        // Polls every 100 ms for at most 100 tries, about 10 s, then checks once more, so a
        // success that arrives late still counts.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
        }
        return done();
    }

    // the awaits in EngineControl's async methods must not need this thread
    public static T Run<T>(Func<Task<T>> job)
    {
        return Task.Run(job).Result;
    }
}
