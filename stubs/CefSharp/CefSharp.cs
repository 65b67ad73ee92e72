// Stand-in for CefSharp's public types: only the members that dravoza calls.
// The work is done by Browser.cs on Debian's chromium through PuppeteerSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    /// <summary>
    /// Only Left exists here; CefSharp's enum also has Middle and Right.
    /// </summary>
    public enum MouseButtonType
    {
        Left
    }

    /// <summary>
    /// Only None is defined here, while CefSharp also defines the shift, control, alt and
    /// mouse-button flags.
    /// </summary>
    [Flags]
    public enum CefEventFlags
    {
        None = 0
    }

    /// <summary>
    /// Only Success exists here; CefSharp also has Unknown, IoPending, Canceled and Failed.
    /// </summary>
    public enum UrlRequestStatus
    {
        Success
    }

    /// <summary>
    /// Only Done exists here; CefSharp also has NeedMoreData and Error.
    /// </summary>
    public enum FilterStatus
    {
        Done
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        bool VisitAllCookies(ICookieVisitor visitor);
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; set; }
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        List<long> GetFrameIdentifiers();
        IFrame GetFrame(long identifier);
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers);
    }

    public interface IFrame
    {
        long Identifier { get; }
        string Name { get; }
        string Url { get; }
        bool IsValid { get; }
        bool IsMain { get; }
        Task<string> GetSourceAsync();
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false);
    }

    public interface IPostDataElement
    {
        byte[] Bytes { get; }
    }

    public interface IPostData
    {
        IList<IPostDataElement> Elements { get; }
    }

    public interface IRequest
    {
        string Url { get; }
        string Method { get; }
        IPostData PostData { get; }
    }

    public interface IResponse
    {
        string MimeType { get; }
        int StatusCode { get; }
    }

    public interface IResponseFilter : IDisposable
    {
        bool InitFilter();
        FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
    }

    public interface IResourceRequestHandler
    {
        IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public static class WebBrowserExtensions
    {
        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            return browser.GetBrowser().MainFrame;
        }

        public static IBrowserHost GetBrowserHost(this IWebBrowser browser)
        {
            return browser.GetBrowser().GetHost();
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false)
        {
            return browser.GetMainFrame().EvaluateScriptAsync(script, "about:blank", 1, timeout, useImmediatelyInvokedFuncExpression);
        }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }

        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        protected virtual void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        IResponseFilter IResourceRequestHandler.GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return GetResourceResponseFilter(chromiumWebBrowser, browser, frame, request, response);
        }

        void IResourceRequestHandler.OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
            OnResourceLoadComplete(chromiumWebBrowser, browser, frame, request, response, status, receivedContentLength);
        }
    }
}

namespace CefSharp.ResponseFilter
{
    // copies the body to the given stream and passes it on unchanged
    public class StreamResponseFilter : IResponseFilter
    {
        private Stream _stream;

        public StreamResponseFilter(Stream stream)
        {
            _stream = stream;
        }

        public bool InitFilter()
        {
            return _stream != null && _stream.CanWrite;
        }

        public FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten)
        {
            var buf = new byte[dataIn.Length - dataIn.Position];
            dataInRead = dataIn.Read(buf, 0, buf.Length);
            dataOut.Write(buf, 0, (int)dataInRead);
            _stream.Write(buf, 0, (int)dataInRead);
            dataOutWritten = dataInRead;
            return FilterStatus.Done;
        }

        public void Dispose()
        {
            _stream = null;
        }
    }
}
