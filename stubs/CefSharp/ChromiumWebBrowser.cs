// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a Control whose page lives in Debian's chromium (see Browser.cs).
using System;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Browser _browser;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        public IRequestHandler RequestHandler { get; set; }

        public ChromiumWebBrowser(string address)
        {
            _browser = new Browser(this);
            if (!string.IsNullOrEmpty(address))
            {
                Load(address);
            }
        }

        public void Load(string url)
        {
            _browser.Navigate(p => p.GoToAsync(url));
        }

        public void Reload()
        {
            _browser.Navigate(p => p.ReloadAsync());
        }

        public IBrowser GetBrowser()
        {
            // Returns the browser even before it is initialized; CefSharp throws here until
            // initialization finishes.
            return _browser;
        }

        // the page is as large as the control, as CEF's is
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            _browser?.Resize(Width, Height);
        }

        internal void OnFrameLoadEnd(IFrame frame)
        {
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = frame });
        }

        internal void OnAddressChanged(string address)
        {
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = address });
        }
    }
}
