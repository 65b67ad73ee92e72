/*
 * Logs responses captured from an embedded Chromium browser and appends HTML text to files.
 * SetRespCaptuer hands the match string to one shared request handler, installs that handler on
 * the browser from engine_control, and subscribes a callback that logs each captured URL. SaveHtml
 * writes to a timestamp-named file under strSaveRoot.
 */
using System;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using bstcs.Util;

using System.IO;
using Newtonsoft.Json;
using HtmlAgilityPack;

namespace dravoza.Helper
{
    public class PcapFiddler : SingleBase<PcapFiddler>
    {
        private KeywordCapRequestHandler _req_h = new KeywordCapRequestHandler("");
        public EngineControl engine_control { get; set; }

        /// <summary>
        /// 保存html文件
        /// </summary>
        public void SaveHtml(string strHtml)
        {
	        string html_file_name = DateTimeEx.GetFileTime() + ".html";
	        string dest = Path.Combine(strSaveRoot, html_file_name);
	        DiskObject.MakeDir(FileSystemEx.GetOnlyPath(dest));

	        // Append mode means a second save in the same timestamp adds to the existing file
	        // instead of overwriting it.
	        using (StreamWriter sw = new StreamWriter(dest, true))
	        {
		        sw.Write(strHtml + " \r\n\r\n");
            }
        }
        public String strSaveRoot { get; set; } = "./Data/";

        /// <summary>
        /// 设置捕获响应包 的 关键字
        /// </summary>
        public void SetRespCaptuer(string strMatchStr)
        {
            _req_h.MatchPatternStr = strMatchStr;

            // engine_control must be assigned before this call.
            engine_control.GetBrowser().RequestHandler = _req_h;
            _req_h.RespCaptured += async (strMiniType, strCurUrl, request, response, respBuff) =>
            {
                try
                {
                    DebugInfo.WriteYellow("捕获到响应： " + strCurUrl);
                }
                catch (Exception e)
                {
                    DebugInfo.TracePrint(e);
                }  
            };
        }
    }
}
