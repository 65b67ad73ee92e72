// Stand-in for CefSharp's browser, frames, cookie manager and request capture:
// each ChromiumWebBrowser is one page of a single Debian chromium, driven through PuppeteerSharp.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using CefSharp.WinForms;
using PuppeteerSharp;
using PuppeteerSharp.Input;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager _cookieManager = new CookieManager();

        public static ICookieManager GetGlobalCookieManager()
        {
            return _cookieManager;
        }
    }

    internal class CookieManager : ICookieManager
    {
        /// <summary>
        /// Always returns true and visits on a pool task after returning. Setting deleteCookie
        /// leaves the cookie in place here, whereas CefSharp deletes the visited cookie.
        /// </summary>
        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            Task.Run(async () =>
            {
                using (visitor)
                {
                    var cookies = await (await Browser.Chromium).GetCookiesAsync();
                    for (int i = 0; i < cookies.Length; i++)
                    {
                        var c = cookies[i];
                        var cookie = new Cookie
                        {
                            Name = c.Name,
                            Value = c.Value,
                            Domain = c.Domain,
                            Path = c.Path,
                            Secure = c.Secure == true,
                            HttpOnly = c.HttpOnly == true,
                            Expires = c.Expires > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(c.Expires.Value) : (DateTime?)null
                        };
                        bool deleteCookie = false;
                        if (!visitor.Visit(cookie, i, cookies.Length, ref deleteCookie))
                        {
                            break;
                        }
                    }
                }
            });
            return true;
        }
    }

    internal class Browser : IBrowser, IBrowserHost
    {
        private static readonly Lazy<Task<PuppeteerSharp.IBrowser>> _chromium = new Lazy<Task<PuppeteerSharp.IBrowser>>(() => Task.Run(Launch));
        private static readonly ConcurrentDictionary<string, long> _frameIds = new ConcurrentDictionary<string, long>();
        private static long _lastFrameId = 0;

        private readonly ChromiumWebBrowser _control;
        private readonly Task<IPage> _page;
        private Task _queue;

        internal static Task<PuppeteerSharp.IBrowser> Chromium => _chromium.Value;

        private static async Task<PuppeteerSharp.IBrowser> Launch()
        {
            var chromium = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                ExecutablePath = Environment.GetEnvironmentVariable("CHROMIUM_PATH") ?? "/usr/bin/chromium",
                Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run" }
            });
            // chromium ends soon after this program, however it ends
            var pid = Process.GetCurrentProcess().Id;
            Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"while kill -0 {pid} 2>/dev/null; do sleep 1; done; kill -9 {chromium.Process.Id}\"") { UseShellExecute = false });
            return chromium;
        }

        internal static long FrameId(PuppeteerSharp.IFrame f)
        {
            return _frameIds.GetOrAdd(f.Id, _ => Interlocked.Increment(ref _lastFrameId));
        }

        internal Browser(ChromiumWebBrowser control)
        {
            _control = control;
            _page = Task.Run(async () =>
            {
                var page = await (await Chromium).NewPageAsync();
                page.FrameNavigated += (s, e) =>
                {
                    if (e.Frame.ParentFrame == null)
                    {
                        _control.OnAddressChanged(e.Frame.Url);
                    }
                };
                page.RequestFinished += (s, e) => Capture(e.Request);
                // a subframe's load ends when its own document has loaded, before the main frame's
                ((CDPSession)page.Client).MessageReceived += (s, e) =>
                {
                    if (e.MessageID == "Page.lifecycleEvent" && e.MessageData.GetProperty("name").GetString() == "load")
                    {
                        var id = e.MessageData.GetProperty("frameId").GetString();
                        var f = page.Frames.FirstOrDefault(o => o.Id == id && o.ParentFrame != null);
                        if (f != null)
                        {
                            _control.OnFrameLoadEnd(new Frame(this, f));
                        }
                    }
                };
                return page;
            });
            _queue = _page;
        }

        internal IPage Page => _page.Result;

        // one call at a time, in the order asked, as CEF runs them
        internal Task<T> Enqueue<T>(Func<IPage, Task<T>> work)
        {
            lock (_page)
            {
                var task = _queue.ContinueWith(_ => work(Page), TaskScheduler.Default).Unwrap();
                _queue = task;
                return task;
            }
        }

        internal void Navigate(Func<IPage, Task> navigation)
        {
            Enqueue(async p =>
            {
                await navigation(p);
                return p.MainFrame;
            }).ContinueWith(t => _control.OnFrameLoadEnd(new Frame(this, t.Result)), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        internal void Resize(int width, int height)
        {
            Enqueue(async p =>
            {
                await p.SetViewportAsync(new ViewPortOptions { Width = width, Height = height });
                return true;
            });
        }

        public IFrame MainFrame => new Frame(this, Page.MainFrame);

        public List<long> GetFrameIdentifiers()
        {
            return Page.Frames.Select(FrameId).ToList();
        }

        public IFrame GetFrame(long identifier)
        {
            var f = Page.Frames.FirstOrDefault(o => FrameId(o) == identifier);
            return f == null ? null : new Frame(this, f);
        }

        public IBrowserHost GetHost()
        {
            return this;
        }

        /// <summary>
        /// modifiers is ignored here, while CEF applies the given flags to the mouse event.
        /// </summary>
        public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers)
        {
            Enqueue(async p =>
            {
                var options = new ClickOptions { Button = (MouseButton)Enum.Parse(typeof(MouseButton), mouseButtonType.ToString()), Count = clickCount };
                await p.Mouse.MoveAsync(x, y);
                await (mouseUp ? p.Mouse.UpAsync(options) : p.Mouse.DownAsync(options));
                return true;
            });
        }

        /// <summary>
        /// The handler is asked only after the request has finished with a response, unlike CEF,
        /// which asks before the request is sent. isDownload is always false here, and
        /// requestInitiator is the frame's URL.
        /// </summary>
        private async void Capture(PuppeteerSharp.IRequest r)
        {
            var handler = _control.RequestHandler;
            if (handler == null || r.Response == null)
            {
                return;
            }

            var frame = r.Frame == null ? null : new Frame(this, r.Frame);
            var request = new Request(r);
            var response = new Response(r.Response);
            bool disableDefaultHandling = false;
            var resourceHandler = handler.GetResourceRequestHandler(_control, this, frame, request, r.IsNavigationRequest, false, frame?.Url, ref disableDefaultHandling);
            if (resourceHandler == null)
            {
                return;
            }

            byte[] body;
            try
            {
                body = await r.Response.BufferAsync();
            }
            catch (PuppeteerException)
            {
                body = new byte[0];
            }

            using (var filter = resourceHandler.GetResourceResponseFilter(_control, this, frame, request, response))
            {
                if (filter != null && filter.InitFilter())
                {
                    // The filter gets the whole body in one call and writes into a stream that is
                    // thrown away. CEF feeds the body in chunks and passes the filter's output on
                    // to the page, so here a filter cannot change what the page receives.
                    filter.Filter(new MemoryStream(body), out long read, new MemoryStream(), out long written);
                }
            }
            // Status is always Success here, where CEF reports how the load ended.
            resourceHandler.OnResourceLoadComplete(_control, this, frame, request, response, UrlRequestStatus.Success, body.Length);
        }
    }

    internal class Frame : IFrame
    {
        private readonly Browser _owner;
        private readonly PuppeteerSharp.IFrame _f;

        internal Frame(Browser owner, PuppeteerSharp.IFrame f)
        {
            _owner = owner;
            _f = f;
        }

        public long Identifier => Browser.FrameId(_f);
        public string Name => _f.Name;
        public string Url => _f.Url;
        public bool IsValid => !_f.Detached;
        public bool IsMain => _f.ParentFrame == null;

        public Task<string> GetSourceAsync()
        {
            return _owner.Enqueue(p => _f.GetContentAsync());
        }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine)
        {
            _owner.Enqueue(async p =>
            {
                await _f.EvaluateExpressionAsync(code);
                return true;
            });
        }

        /// <summary>
        /// timeout and useImmediatelyInvokedFuncExpression are ignored here. CefSharp wraps the
        /// script in a self-executing function when asked and stops waiting once the timeout
        /// passes.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine, TimeSpan? timeout, bool useImmediatelyInvokedFuncExpression)
        {
            return _owner.Enqueue(async p =>
            {
                try
                {
                    return new JavascriptResponse { Success = true, Result = ToObject(await _f.EvaluateExpressionAsync<JsonElement>(script)) };
                }
                catch (EvaluationFailedException e)
                {
                    return new JavascriptResponse { Success = false, Message = e.Message };
                }
            });
        }

        private static object ToObject(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Number:
                    return e.TryGetInt32(out int i) ? (object)i : e.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return e.GetBoolean();
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Object:
                    return e.EnumerateObject().ToDictionary(o => o.Name, o => ToObject(o.Value));
                case JsonValueKind.Array:
                    return e.EnumerateArray().Select(ToObject).ToList();
                default:
                    return null;
            }
        }
    }

    internal class Request : IRequest, IPostData, IPostDataElement
    {
        internal Request(PuppeteerSharp.IRequest r)
        {
            Url = r.Url;
            Method = r.Method.Method;
            if (r.PostData != null)
            {
                Bytes = Encoding.UTF8.GetBytes(r.PostData);
                PostData = this;
            }
        }

        public string Url { get; }
        public string Method { get; }
        public IPostData PostData { get; }
        public IList<IPostDataElement> Elements => new List<IPostDataElement> { this };
        public byte[] Bytes { get; }
    }

    internal class Response : IResponse
    {
        internal Response(PuppeteerSharp.IResponse r)
        {
            var type = r.Headers.FirstOrDefault(h => h.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase)).Value ?? "";
            MimeType = type.Split(';')[0].Trim();
            StatusCode = (int)r.Status;
        }

        public string MimeType { get; }
        public int StatusCode { get; }
    }
}
