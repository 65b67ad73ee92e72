/*
 * Drives one ChromiumWebBrowser synchronously: it loads pages, reads frame HTML, runs JavaScript,
 * scrolls, clicks and keeps a copy of the cookies. Each asynchronous CefSharp call sets one of
 * three ManualResetEvents from its continuation. WaitOneEventComm polls that event while pumping
 * Application.DoEvents until it is set or the timeout passes, so callers block without stopping
 * the message loop. Each waiting method resets its event before starting work, and the poll resets
 * it again on success. Every address change walks the global cookie store and merges each cookie
 * into two dictionaries keyed by name.
 */
using bstcs.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using dravoza;

using bstparse;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;

namespace dravoza
{
    public class EngineControl
    {
        private ChromiumWebBrowser _browser = null;

        /// <summary>
        /// Each event is set only by its own completion path and is read only through
        /// WaitOneEventComm.
        /// </summary>
        private readonly ManualResetEvent _event_LoadFinished = new ManualResetEvent(false);
        private readonly ManualResetEvent _event_GetHtmlFinished = new ManualResetEvent(false);
        private readonly ManualResetEvent _event_ExecuteJavaScriptFinished = new ManualResetEvent(false);

        /// <summary>
        /// Both dictionaries are keyed by cookie name alone. Same-named cookies from different
        /// domains or paths overwrite one another, and entries are never removed here.
        /// </summary>
        Dictionary<string, string> _cookieStrDct = new Dictionary<string, string>();
        Dictionary<string, Cookie> _cookieObjDct = new Dictionary<string, Cookie>();

        /// <summary>
        /// Hooks the two browser events that drive load waiting and cookie collection.
        /// </summary>
        public EngineControl(ChromiumWebBrowser broser) {
            _browser = broser;
            _browser.FrameLoadEnd += _browser_FrameLoadEnd;
            _browser.AddressChanged += _browser_AddressChanged;
        }

        void visitor_SendCookie(Cookie obj)
        {
            var key = obj.Name;
            var val = obj.Value;

            _cookieStrDct[key] = val;
            _cookieObjDct[key] = obj;
        }

        public string GetCookieStr()
        {
            // Joins the entries in dictionary order into a header-style string. For example, a=1
            // and b=2 give "a=1; b=2".
            return _cookieStrDct.Keys.Select(item => item + "=" + _cookieStrDct[item]).ToList().JoinBy( "; ");
        }

        public Dictionary<string, string> GetCookieDct()
        {
            // Returns the live dictionary, not a copy, so callers see later cookie updates and any
            // change they make alters this object's state.
            return _cookieStrDct;
        }

        public JObject GetCookieJson()
        {
            var jn = new JObject();
            foreach (var key in _cookieStrDct.Keys)
            {
                jn[key] = _cookieStrDct[key];
            }

            return jn;
        }

        public List<Cookie> GetCookieList()
        {
            return _cookieObjDct.Values.ToList();
        }

        public JArray GetCookieJArray()
        {
            // Each stored cookie becomes a JObject through Cookie_Extensions, and the array
            // follows dictionary order.
            return GetCookieList().Select(o => o.GetJObject()).ToList().ToJArray();
        }

        public string GetCookieDumps()
        {
            return GetCookieList().Select(o => o.GetJObject()).ToList().ToJArray().Dumps();
        }

        private void _browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            var frame = e.Frame;
            // IsValid only controls the log line. The load event below depends only on IsMain, so
            // subframe loads never release WaitLoadFinished.
            if (frame.IsValid)
            {
                DebugInfo.Write("frame["+frame.Name+"] load finished", "white");
            }

            if (frame.IsMain)
            {
                _event_LoadFinished.Set();
            }
        }

        // ------ 控制翻页相关 ------------------
        public bool WaitLoadFinished(string url, int wait_ms = 10000)
        {
            DebugInfo.Write("请求页面: " + url, "white");

            // The reset comes before Load so that a signal left over from an earlier navigation
            // cannot end the wait at once. After wait_ms, false is returned and the load itself
            // keeps going.
            _event_LoadFinished.Reset();
            _browser.Load(url);

            bool ret = WaitOneEventComm(EWaitEventType.e_LoadFinishedEvent, wait_ms);
            if (!ret)
            {
                DebugInfo.Write("[WARNING] 页面加载超时!", "white");
                return ret;
            }
            else
            {
                DebugInfo.Write("[INFO] 页面加载完成!", "GREEN");
            }

            return ret;
        }

        private void _browser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            // Each address change starts a fresh visit of all global cookies. Results arrive
            // through visitor_SendCookie and are merged into the dictionaries, not used to replace
            // them.
            var visitor = new CookieVisitor();
            visitor.SendCookie += visitor_SendCookie;

            Cef.GetGlobalCookieManager().VisitAllCookies(visitor);
        }

        public string GetPageSource(int nWaitTime = 10000, long nFrameId = -1)
        {
            string html_page = string.Empty;
            _event_GetHtmlFinished.Reset();

            try
            {
                Task<string> taskGetHtmlSource = null;
                // An nFrameId of -1 means the main frame. An id that is not among the current
                // frame identifiers leaves the task null, so an empty string is returned at once
                // without waiting.
                if (nFrameId == -1)
                {
                    taskGetHtmlSource = _browser.GetBrowser().MainFrame.GetSourceAsync();
                }
                else
                {
                    if (_browser.GetBrowser().GetFrameIdentifiers().Contains(nFrameId))
                    {
                        taskGetHtmlSource = _browser.GetBrowser().GetFrame(nFrameId).GetSourceAsync();
                    }
                }

                if (taskGetHtmlSource != null) {
                    // A faulted task never sets the event, so the caller waits out the full
                    // nWaitTime and gets an empty string. A result that arrives after the timeout
                    // is written to the local only after this method has returned.
                    taskGetHtmlSource.ContinueWith(t =>
                        {
                            if (!t.IsFaulted)
                            {
                                html_page = t.Result;
                                _event_GetHtmlFinished.Set();
                            }
                            else
                            {
                                DebugInfo.Write("failed!", "RED");
                            }
                        });

                    if (WaitOneEventComm(EWaitEventType.e_GetHtmlFinishedEvent, nWaitTime))
                    {
                        DebugInfo.Print($"获取到了Frame[{nFrameId}]的HtmlSource.");
                    }
                    else
                    {
                        DebugInfo.Print($"没有获取到Frame[{nFrameId}]的HtmlSource, 超时!");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return html_page;
        }

        public string GetPageSource2(int nWaitTime = 10000, long nFrameId = -1)
        {
            // Wait(nWaitTime) bounds only this first wait. Reading Result then blocks until the
            // task finishes.
            Task<string> taskGetHtmlSource = _browser.GetBrowser().MainFrame.GetSourceAsync();
            taskGetHtmlSource.Wait(nWaitTime);

            return taskGetHtmlSource.Result;
        }

        public string get_html(int nWaitTime = 10000, long nFrameId = -1)
        {
            return GetPageSource(nWaitTime, nFrameId);
        }

        public string GetFrameHtml(long nFrameId = -1, int nWaitTime = 10000)
        {
            return GetPageSource(nWaitTime, nFrameId);
        }

        public List<long> GetFrameIdList()
        {
            // Identifiers are read from the underlying browser at call time, so the list can
            // change as frames load or unload.
            return _browser.GetBrowser().GetFrameIdentifiers();
        }

        public long GetMainFrameId()
        {
            return _browser.GetMainFrame().Identifier;
        }

        public IFrame GetMainFrame()
        {
            return _browser.GetMainFrame();
        }

        public int GetFrameCount()
        {
            return GetFrameIdList().Count;
        }

        public string GetAllFramHtml()
        {
            List<string> ls = new List<string>();

            var fidList = GetFrameIdList();
            int idx = -1;
            // Fetches each frame in turn with the default 10 second timeout and heads it with its
            // 0-based index and the total count. For example, the second of three frames is headed
            // ---1/3---.
            foreach (var fid in fidList)
            {
                idx++;
                string html = GetFrameHtml(fid);
                ls.Add($"---{idx}/{fidList.Count}---------------------------");
                ls.Add($"{html}");
            }

            return ls.JoinBy("=======================================\r\n");
        }

        public void ExecuteJavaScriptNoResp(string strJsCode)
        {
            // Queues the script on the main frame and returns before it has run, with no result or
            // error reported.
            _browser.GetBrowser().MainFrame.ExecuteJavaScriptAsync(strJsCode, "about:blank", 1);
        }

        public JavascriptResponse ExecuteJavaScriptWithResp(string strJsCode, int nWaitTime = 10000)
        {
            JavascriptResponse ret_jsResp = null;

            try
            {
                _event_ExecuteJavaScriptFinished.Reset();

                // If the evaluation task faults, reading t.Result throws inside the continuation
                // and the event stays unset, so null is returned after nWaitTime. A response that
                // arrives after the timeout is discarded.
                _browser.GetBrowser().MainFrame.EvaluateScriptAsync(strJsCode, "about:blank", 1, null, false).
                                ContinueWith(t =>
                                {
                                    ret_jsResp = t.Result;
                                    _event_ExecuteJavaScriptFinished.Set();
                                });


                WaitOneEventComm(EWaitEventType.e_ExecuteJavaScriptFinishedEvent, nWaitTime);
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_jsResp;
        }

        /// <summary>
        /// 获取当前总共的可滚动高度, 单位是像素
        /// </summary>
        /// <returns></returns>
        public int get_scroll_max_pos()
        {
            // Stays -1 when no response arrives or an exception is caught. The value is the full
            // document height, not the distance left to scroll.
            int ret_pos = -1;
            try
            {
                var js_code = @"document.body.scrollHeight";
                JavascriptResponse jsResp = ExecuteJavaScriptWithResp(js_code);
                if (jsResp != null)
                {
                    ret_pos = jsResp.Result.ToInt();
                }
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_pos;
        }

        /// <summary>
        /// 获取当前内容已滚动的高度, 单位是像素
        /// </summary>
        /// <returns></returns>
        public int get_scroll_cur_pos()
        {
            // Stays -1 when the script gets no response in time or an exception is caught. Callers
            // that add to this value carry the -1 into their arithmetic.
            int ret_pos = -1;
            try
            {
                var js_code = "document.documentElement.scrollTop";
                JavascriptResponse jsResp = ExecuteJavaScriptWithResp(js_code);
                if (jsResp != null)
                {
                    ret_pos = jsResp.Result.ToInt();
                }
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_pos;
        }

        public int scroll_to_top()
        {
            int ret_pos = -1;

            try
            {
                // The position is read back only after the scroll script has been queued. Any
                // failure returns -1.
                var js_code = "window.scrollTo(0,0)";
                ExecuteJavaScriptNoResp(js_code);
                ret_pos = get_scroll_cur_pos();
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_pos;
        }
        
        public int scroll_to_bottom()
        {
            int ret_pos = -1;
            try
            {
                var js_code = "window.scrollTo(0,document.body.scrollHeight)";
                ExecuteJavaScriptNoResp(js_code);
                ret_pos = get_scroll_cur_pos();
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_pos;
        }

        public int scroll_to(int nNewPos)
        {
            int ret_pos = -1;
            try
            {
                // nNewPos goes into the script as it is. The browser clamps values past either end
                // of the page, so the position read back can differ from nNewPos.
                var js_code = string.Format("window.scrollTo(0,{0})", nNewPos);
                ExecuteJavaScriptNoResp(js_code);
                ret_pos = get_scroll_cur_pos();
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }

            return ret_pos;
        }

        public int scroll_to_add(int nAddNum)
        {
            // If the current position cannot be read it is -1, so the target becomes nAddNum - 1.
            // For example, a step of 500 scrolls to 499.
            int nNewPos = get_scroll_cur_pos() + nAddNum;

            return scroll_to(nNewPos);
        }

        public int scroll_multi_by_count(int cnt, int nStepLen = 500, int nWaitTime = 2)
        {
            // A cnt of zero or less returns 0 without reading the scroll position.
            if (cnt <= 0) {
                return 0;
            }

            // Runs one step of nStepLen pixels and a wait of nWaitTime seconds for each element of
            // cnt.Range(). There is no bottom check, so steps continue after the end is reached.
            foreach(var idx in cnt.Range()) {
                int nEndPos = get_scroll_cur_pos() + nStepLen;
                scroll_to(nEndPos);
                show_load_progress_info();
                WaitS(nWaitTime);
            }

            return get_scroll_cur_pos();
        }

        public int scroll_multi_by_css(string strCSS, int nStepLen = 500, int nWaitTime = 2)
        {
            // Returns 0 at once when strCSS.IsFalse() holds. Otherwise the loop has no count limit
            // and ends only when the selector matches or the bottom is reached. Each pass
            // downloads the whole main-frame source again through exist_css.
            if (strCSS.IsFalse()) {
                return 0;
            }

            while (true)
            {
                if (exist_css(strCSS) || is_arrived_bottom())
                {
                    break;
                }

                scroll_to_add(nStepLen);

                // 查看当前滚动进度
                show_load_progress_info();
                WaitS(nWaitTime);
            }

            return get_scroll_cur_pos();
        }

        public int scroll_multi_to_end(int nStepLen, int nMaxCount = 5, int nWaitTime = 2)
        {
            int cnt = 0;
            while (true)
            {
                cnt++;
                DebugInfo.Print($"scroll.{cnt}");
                // With nMaxCount 5, cnt reaches 6 before the check stops the loop, so at most five
                // scrolls run. An nMaxCount of zero or less removes the limit, and only the bottom
                // check ends the loop.
                if (is_arrived_bottom() || (nMaxCount > 0) && (cnt > nMaxCount))
                {
                    // 滚动已经完成!
                    break;
                }

                scroll_to_add(nStepLen);

                // 查看当前滚动进度
                show_load_progress_info();
                WaitS(nWaitTime);
            }

            return get_scroll_cur_pos();
        }

        /// <summary>
        /// 判断是否已经到达页面底部了
        /// </summary>
        /// <returns></returns>
        public bool is_arrived_bottom(int nAllowOffset = 400)
        {
            var cur_pos = get_scroll_cur_pos();
            var max_pos = get_scroll_max_pos();
            // 减去可见窗口的高度
            var view_height = ExecuteJavaScriptWithResp("document.documentElement.clientHeight")?.Result.ToInt() ?? 0;
            // real_offset is the number of pixels still below the viewport. For example,
            // scrollHeight 3000, clientHeight 800 and scrollTop 1900 give 300, which is under the
            // default 400, so the page counts as at the bottom. A failed height read (-1) makes
            // the offset negative and reports the bottom at once.
            var real_offset = max_pos - view_height - cur_pos;

            DebugInfo.Print($"cur_pos={cur_pos}, max_pos={max_pos}, real_offset={real_offset}");
            if (real_offset < nAllowOffset)
            {
                DebugInfo.Print("arivied end.");
                // 滚动已经完成!
                return true;
            }

            return false;
        }

        public void click(string selector)
        {
            // Calls click() on the first matching element, then pumps messages for a fixed 10
            // seconds whatever the click triggers.
            string js_code = "document.querySelector('" + selector + "').click();";
            ExecuteJavaScriptNoResp(js_code);
            WaitS(10);
        }

        public void wk_click(string selector)
        {
            click(selector);
        }

        public void WkClick_ByJQuery(string strSelector)
        {
            // Needs jQuery as $ on the page. offset() returns the element's left and top, and the
            // click is sent 5 pixels right of and below that corner.
            string js_code = "$('" + strSelector + "').offset();";
            // 返回了Offset的字典. 且包含了left, top 值.

            var res = _browser.GetBrowser().MainFrame.EvaluateScriptAsync(js_code);
            // Blocks the calling thread with no timeout and without pumping messages.
            res.Wait();

            if (res.Result.Result != null)
            {
                var dctValue = res.Result.Result as IDictionary<string, object>;
                if (dctValue != null && dctValue.ContainsKey("left") && dctValue.ContainsKey("top"))
                {
                    var x = (Convert.ToInt32(dctValue["left"]) + 5);
                    var y = (Convert.ToInt32(dctValue["top"]) + 5);
                    // A press (mouseUp false) followed by a release (mouseUp true) makes one left
                    // click with click count 1.
                    _browser.GetBrowser().GetHost().SendMouseClickEvent(x, y, CefSharp.MouseButtonType.Left, false, 1, CefEventFlags.None);
                    _browser.GetBrowserHost().SendMouseClickEvent(x, y, CefSharp.MouseButtonType.Left, true, 1, CefEventFlags.None);
                    DebugInfo.WriteYellow($"点击坐标: {x}, {y}");
                }
            }
            else
            {
                // Runs only when the result is null. A non-null result that lacks left or top logs
                // nothing.
                DebugInfo.WriteYellow("没有点上!!!");
            }
        }


        // ------- ScrapyExtensions, 依赖串.  ------------
        public bool exist_css(string css)
        {
            // Fetches the whole main-frame HTML, waiting up to 10 seconds, and tests the selector
            // with the Scrapy parser instead of the live DOM.
            if(Scrapy.Selector(get_html()).exist_css(css)) {
                return true;
            } else {
                return false;
            }
        }

        public async Task<bool> ExistCss(string strCSS)
        {
            // The selector is placed unchanged inside a single-quoted script string. A failed
            // evaluation or a null result counts as not found.
            var script = @"
                (function() {
                    var element = document.querySelector('" + strCSS + @"');
                    return element !== null;
                })();";

            JavascriptResponse ret = await _browser.EvaluateScriptAsync(script);
            if (ret.Success && ret.Result != null)
            {
                if (((bool)ret.Result).IsTrue())
                {
                    return true;
                }

                return false;
            }
            else
            {
                return false;
            }
        }

        public async Task<string> GetSelectorOutHtml(string strCSS)
        {
            // If nothing matches, reading outerHTML fails in the page and an empty string is
            // returned, the same as for an element with no markup.
            var script = @"
                (function() {
                    var element = document.querySelector('" + strCSS + @"');
                    return element.outerHTML;
                })();";

            JavascriptResponse ret = await _browser.EvaluateScriptAsync(script);
            if (ret.Success && (ret.Result != null))
            {
                return (string)ret.Result;
            }
            else
            {
                return "";
            }
        }

        public async Task<string> GetSelectorInnerHtml(string strCSS)
        {
            // Same flow as GetSelectorOutHtml, but returns the element's contents without its own
            // tag.
            var script = @"
                (function() {
                    var element = document.querySelector('" + strCSS + @"');
                    return element.innerHTML;
                })();";

            JavascriptResponse ret = await _browser.EvaluateScriptAsync(script);
            if (ret.Success && (ret.Result != null))
            {
                return (string) ret.Result;
            }
            else
            {
                return "";
            }
        }

        public void Reload()
        {
            _browser.Reload();
        }

        public ChromiumWebBrowser GetBrowser() {
            return _browser;
        }

        public string GetUrl()
        {
            // Reads the main frame's current URL, which can differ from the last requested one
            // after a redirect.
            return _browser.GetBrowser().MainFrame.Url;
        }

        public void OpenUrl(string url)
        {
            // Unlike WaitLoadFinished, this starts the load without resetting or waiting on the
            // load event.
            _browser.Load(url);
        }

        /// <summary>
        /// Polls without sleeping. Each pass runs Application.DoEvents so callbacks and UI messages
        /// keep flowing, then tests the chosen event with a zero timeout, which keeps one core busy
        /// until the wait ends. On success the event is reset, so the next wait starts cleared.
        /// </summary>
        private bool WaitOneEventComm(EWaitEventType eWaitEventType, int wait_ms = 7000)
        {
            bool _bWaitSuccessed = false;

            DateTime dtEndTime = DateTime.Now.AddMilliseconds(wait_ms);
            while (DateTime.Now < dtEndTime)
            {
                Application.DoEvents();

                if (eWaitEventType == EWaitEventType.e_LoadFinishedEvent)
                {
                    _bWaitSuccessed = _event_LoadFinished.WaitOne(0);
                }
                if (eWaitEventType == EWaitEventType.e_GetHtmlFinishedEvent)
                {
                    _bWaitSuccessed = _event_GetHtmlFinished.WaitOne(0);
                }
                else if (eWaitEventType == EWaitEventType.e_ExecuteJavaScriptFinishedEvent)
                {
                    _bWaitSuccessed = _event_ExecuteJavaScriptFinished.WaitOne(0);
                }

                if (_bWaitSuccessed)
                {
                    if (eWaitEventType == EWaitEventType.e_LoadFinishedEvent)
                    {
                        _event_LoadFinished.Reset();
                    }
                    else if (eWaitEventType == EWaitEventType.e_GetHtmlFinishedEvent)
                    {
                        _event_GetHtmlFinished.Reset();
                    }
                    else if (eWaitEventType == EWaitEventType.e_ExecuteJavaScriptFinishedEvent)
                    {
                        _event_ExecuteJavaScriptFinished.Reset();
                    }
                    return true;
                }
            }

            return _bWaitSuccessed;
        }
        
        /// <summary>
        /// Busy-waits nWaitSecond seconds while pumping messages, so page events still run. A value
        /// of zero or less returns at once.
        /// </summary>
        public void WaitS(int nWaitSecond)
        {
            try
            {
                DateTime dtEndTime = DateTime.Now.AddMilliseconds(nWaitSecond * 1000);
                while (DateTime.Now < dtEndTime)
                {
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                DebugInfo.TracePrint(ex);
            }
        }

        private void show_load_progress_info()
        {
            var cur_pos = get_scroll_cur_pos();
            var max_pos = get_scroll_max_pos();
            string strLog = string.Empty;
            // cur_pos is the top of the viewport, so the percentage stays under 100 near the
            // bottom; for example, 2200 of 3000 shows 73%. A failed max read (-1), or a max of 0
            // with a position of 0, takes the first branch, so the division never runs with a zero
            // max.
            if (cur_pos >= max_pos)
            {
                strLog = "页面加载进度:100%";
            }
            else
            {
                int nLoadPerc = (int)((float)cur_pos / max_pos * 100.0);
                strLog = string.Format("页面加载进度:{0}%", nLoadPerc);
            }

            SetStatusLog(strLog, "BLACK", false);
        }

        void SetStatusLog(string log_msg, string color = "BLACK", bool toRunLog = true)
        {
        }

        /// <summary>
        /// Hands each visited cookie to SendCookie, keeps the cookie in the store and lets the
        /// visit go on.
        /// </summary>
        public class CookieVisitor : ICookieVisitor
        {
            public event Action<Cookie> SendCookie;

            /// <summary>
            /// Method that will be called once for each cookie. 
            /// </summary>
            /// <param name="cookie">the cookie</param>
            /// <param name="count">the 0-based index for the current cookie</param>
            /// <param name="total">the total number of cookies</param>
            /// <param name="deleteCookie">set to true to delete the cookie currently being visited</param>
            /// <returns>Return true to continue visiting cookies, false to stop</returns>
            public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
            {
                // Keeping deleteCookie false leaves the cookie in the global store, and returning
                // true continues through all the remaining cookies.
                deleteCookie = false;
                if (SendCookie != null)
                {
                    SendCookie(cookie);
                }
                return true;
            }

            public void Dispose()
            {

            }
        }
    }
}
