using System;
using System.Windows;
using Lorrefen.Frontdesk.Bridge;
using Lorrefen.Frontdesk.Common;
using CefSharp;
using CefSharp.Event;
using CefSharp.Wpf;

namespace Lorrefen.Frontdesk.Views
{
    /// <summary>
    /// Interaction logic for BrowserView.xaml
    /// </summary>
    public partial class BrowserView : System.Windows.Controls.UserControl
    {
        private readonly FrontdeskBridge callbacks;

        public BrowserView(FrontdeskBridge callbacks, string spaUrl)
        {
            InitializeComponent();

            this.callbacks = callbacks;

            // The object is registered lazily, when the page contacts the native
            // side. Async binding only; legacy binding is disabled.
            IJavascriptObjectRepository repo = browser.JavascriptObjectRepository;
            repo.Settings.LegacyBindingEnabled = false;
            repo.ResolveObject += (s, e) =>
            {
                if (e.ObjectName == "callbackobj")
                {
                    e.ObjectRepository.Register("callbackobj", callbacks, isAsync: true, options: BindingOptions.DefaultBinder);
                }
            };

            // Chromium swallows some system keyboard shortcuts before the host
            // window receives them, so restore the refresh (F5) and dev-tools
            // (F12) keys explicitly.
            browser.KeyboardHandler = new KeyBoardHander();

            // Install the structuredClone polyfill at main-frame context creation
            // so it runs before the page's own scripts. The script body is
            // idempotent — it does nothing if a native impl is present.
            browser.RenderProcessMessageHandler = new EarlyPolyfillHandler();

            // window.open / target=_blank popups are handed to AdminLauncher and
            // the CEF popup is cancelled.
            browser.LifeSpanHandler = new ExternalLinkLifeSpanHandler();

            browser.Address = spaUrl;
            Dispatcher.ShutdownStarted += OnDispatcherShutDownStarted;
        }

        public void CloseBrowser()
        {
            try
            {
                browser?.Dispose();
            }
            catch
            { }
        }

        private void OnDispatcherShutDownStarted(object sender, EventArgs e)
        {
            CloseBrowser();
        }
    }

    /// <summary>
    /// Installs a minimal structuredClone polyfill at renderer-context creation
    /// of the main frame. Idempotent because the script leaves an existing
    /// native implementation in place.
    /// </summary>
    internal sealed class EarlyPolyfillHandler : IRenderProcessMessageHandler
    {
        // JSON-roundtrip fallback; loses Date/Map/Set and circular references.
        private const string Polyfill =
            "if(typeof self.structuredClone!=='function'){self.structuredClone=function(v){return v===undefined?undefined:JSON.parse(JSON.stringify(v));};}";

        public void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
            // Only the main frame.
            if (frame != null && frame.IsMain)
            {
                frame.ExecuteJavaScriptAsync(Polyfill, "lorrefen://polyfill");
            }
        }

        public void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        public void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception)
        {
        }
    }

    internal sealed class ExternalLinkLifeSpanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;

            AdminLauncher.OpenTargetUrl(targetUrl);

            // Cancel the CEF popup.
            return true;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
