using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using Lorrefen.Frontdesk.Common;
using Lorrefen.Frontdesk.Views;

namespace Lorrefen.TravMis.Bridge
{
    /// <summary>
    /// The TravMIS page in an embedded browser, with a <see cref="MisBridge"/> registered
    /// for its script. The page's close request closes the hosting window on the UI thread.
    /// </summary>
    public class MisWebView : UserControl
    {
        private readonly ChromiumWebBrowser browser = new ChromiumWebBrowser();

        public MisWebView(string misUrl)
        {
            Content = browser;

            MisBridge bridge = new MisBridge();
            IJavascriptObjectRepository repo = browser.JavascriptObjectRepository;
            repo.Settings.LegacyBindingEnabled = false;
            repo.ResolveObject += (s, e) =>
            {
                if (e.ObjectName == "callbackobj")
                {
                    e.ObjectRepository.Register("callbackobj", bridge, isAsync: true, options: BindingOptions.DefaultBinder);
                }
            };

            browser.KeyboardHandler = new KeyBoardHander();
            browser.RenderProcessMessageHandler = new EarlyPolyfillHandler();
            browser.LifeSpanHandler = new ExternalLinkLifeSpanHandler();

            MisBridge.CloseRequested = () => Dispatcher.BeginInvoke((Action)(() => Window.GetWindow(this)?.Close()));

            browser.Address = misUrl;
            Dispatcher.ShutdownStarted += (s, e) => CloseBrowser();
        }

        /// <summary>Stops the page's close requests and disposes the browser.</summary>
        public void CloseBrowser()
        {
            MisBridge.CloseRequested = null;
            try
            {
                browser.Dispose();
            }
            catch
            { }
        }
    }
}
