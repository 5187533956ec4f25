// Stand-in for CefSharp.Wpf's ChromiumWebBrowser (a renderer; not served here): a plain WPF
// control that holds its address, handlers and bound objects, and shows nothing.
using System;
using System.Collections.Generic;
using CefSharp.Event;

namespace CefSharp.Wpf
{
    /// <summary>
    /// The browser control the plugin's view places in its grid.
    /// </summary>
    public class ChromiumWebBrowser : System.Windows.Controls.Control, IWebBrowser, IDisposable
    {
        public ChromiumWebBrowser()
        {
            JavascriptObjectRepository = new ObjectRepository();
        }

        public IJavascriptObjectRepository JavascriptObjectRepository { get; }

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public string Address { get; set; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }

        /// <summary>
        /// Holds the objects registered for page script.
        /// </summary>
        private sealed class ObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

            public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

            public event EventHandler<JavascriptBindingEventArgs> ResolveObject;

            public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
            {
                objects[name] = objectToBind;
            }
        }
    }
}
