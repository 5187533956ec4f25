// Stand-in for CefSharp (the embedded Chromium browser, a renderer; not served here):
// the interfaces, enums and binding types the plugin's browser view names. Nothing renders.
using System;

namespace CefSharp
{
    /// <summary>
    /// A browser control.
    /// </summary>
    public interface IWebBrowser
    {
    }

    /// <summary>
    /// One browser instance inside a control.
    /// </summary>
    public interface IBrowser
    {
        void Reload(bool ignoreCache = false);

        void ShowDevTools();
    }

    /// <summary>
    /// A frame of a page.
    /// </summary>
    public interface IFrame
    {
        bool IsMain { get; }

        void ExecuteJavaScriptAsync(string code, string scriptUrl);
    }

    /// <summary>
    /// A DOM node.
    /// </summary>
    public interface IDomNode
    {
    }

    /// <summary>
    /// Pop-up window features.
    /// </summary>
    public interface IPopupFeatures
    {
    }

    /// <summary>
    /// Window information for a new browser.
    /// </summary>
    public interface IWindowInfo
    {
    }

    /// <summary>
    /// Settings for a new browser.
    /// </summary>
    public interface IBrowserSettings
    {
    }

    /// <summary>
    /// A script exception raised in a frame.
    /// </summary>
    public class JavascriptException
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Where a pop-up asked to open.
    /// </summary>
    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow
    }

    /// <summary>
    /// Kind of a key event.
    /// </summary>
    public enum KeyType
    {
        RawKeyDown,
        KeyDown,
        KeyUp,
        Char
    }

    /// <summary>
    /// Modifier flags of a key event.
    /// </summary>
    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        ShiftDown = 2,
        ControlDown = 4,
        AltDown = 8
    }

    /// <summary>
    /// Receives the browser's key events.
    /// </summary>
    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);

        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    /// <summary>
    /// Receives renderer-process notifications.
    /// </summary>
    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node);

        void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
    }

    /// <summary>
    /// Receives pop-up and life-span notifications.
    /// </summary>
    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);

        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);

        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);

        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    /// <summary>
    /// Settings of the script-object repository.
    /// </summary>
    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    /// <summary>
    /// Options for binding a .NET object to page script.
    /// </summary>
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    /// <summary>
    /// The objects a page can bind to.
    /// </summary>
    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }

        event EventHandler<CefSharp.Event.JavascriptBindingEventArgs> ResolveObject;

        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }
}

namespace CefSharp.Event
{
    /// <summary>
    /// Raised when a page asks for a bound object by name.
    /// </summary>
    public class JavascriptBindingEventArgs : System.EventArgs
    {
        public JavascriptBindingEventArgs(CefSharp.IJavascriptObjectRepository objectRepository, string name)
        {
            ObjectRepository = objectRepository;
            ObjectName = name;
        }

        public CefSharp.IJavascriptObjectRepository ObjectRepository { get; }

        public string ObjectName { get; }
    }
}

namespace CefSharp.Handler
{
    /// <summary>
    /// Base for handler classes (this namespace is imported by the plugin).
    /// </summary>
    public abstract class HandlerBase
    {
    }
}
