/*
 * Captures the bodies of responses whose request URL matches a regular expression. The browser
 * asks GetResourceRequestHandler about each request, and a match gets its own handler whose
 * response filter copies the body into a memory stream. When that load completes, the bytes are
 * raised through RespCaptured with the MIME type, URL, request and response.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using CefSharp;
using CefSharp.Handler;
using CefSharp.ResponseFilter;

namespace dravoza.Helper
{
    /// <summary>
    /// 按关键字(正则)捕获响应包
    /// </summary>
    public class KeywordCapRequestHandler : RequestHandler
    {
        /// <summary>
        /// Used as a .NET regex pattern, so "api/d.ta|other" matches both ".../api/data?x=1" and
        /// ".../other". It is read on every request, so a change affects later requests. A null
        /// pattern makes Regex.IsMatch throw.
        /// </summary>
        public string MatchPatternStr { get; set; }

        // mimeType, url, request, response, body
        public event Action<string, string, IRequest, IResponse, byte[]> RespCaptured;

        public KeywordCapRequestHandler(string strMatchStr)
        {
            MatchPatternStr = strMatchStr;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            if (!Regex.IsMatch(request.Url, MatchPatternStr))
            {
                return null;
            }

            // A new instance per matched request gives each body its own stream, so captures of
            // concurrent requests don't mix.
            return new CapResourceRequestHandler(this);
        }

        private class CapResourceRequestHandler : ResourceRequestHandler
        {
            private readonly KeywordCapRequestHandler _owner;
            private readonly MemoryStream _body = new MemoryStream();

            public CapResourceRequestHandler(KeywordCapRequestHandler owner)
            {
                _owner = owner;
            }

            protected override IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            {
                return new StreamResponseFilter(_body);
            }

            protected override void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
            {
                // ToArray copies the collected bytes, so subscribers get their own array; with no
                // subscribers nothing is raised.
                _owner.RespCaptured?.Invoke(response.MimeType, request.Url, request, response, _body.ToArray());
            }
        }
    }
}
