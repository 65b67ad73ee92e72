/*
 * Enumerations for the browser engine: which completion event to wait on, and one of ten numbered
 * fingerprint choices (0–9).
 */
using bstcs.Util;
 
 
namespace dravoza
{
	public enum EWaitEventType
	{
		e_LoadFinishedEvent = 0,
		/// <summary>
		/// Implicit values follow 0, so this is 1 and the next is 2.
		/// </summary>
		e_GetHtmlFinishedEvent,
		e_ExecuteJavaScriptFinishedEvent,
	}

    public enum EBrowserFingerPrint
    {
        eBrowserFingerPrint0 = 0,
        eBrowserFingerPrint1,
        eBrowserFingerPrint2,
        eBrowserFingerPrint3,
        eBrowserFingerPrint4,
        eBrowserFingerPrint5,
        eBrowserFingerPrint6,
        eBrowserFingerPrint7,
        eBrowserFingerPrint8,
        eBrowserFingerPrint9
    };
}
