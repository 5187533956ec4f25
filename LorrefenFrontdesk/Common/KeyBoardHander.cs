using System;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Handler;

namespace Lorrefen.Frontdesk.Common
{
    /// <summary>
    /// Keyboard handler for the embedded browser: F5 reloads (Ctrl+F5 ignores
    /// the cache) and F12 opens the dev tools.
    /// </summary>
    public class KeyBoardHander : IKeyboardHandler
    {
        public bool OnKeyEvent(
            IWebBrowser browserControl,
            IBrowser browser,
            KeyType type,
            int windowsKeyCode,
            int nativeKeyCode,
            CefEventFlags modifiers,
            bool isSystemKey)
        {
            if (type == KeyType.KeyUp && System.Enum.IsDefined(typeof(Keys), windowsKeyCode))
            {
                switch ((Keys)windowsKeyCode)
                {
                    case Keys.F5:
                        if (modifiers == CefEventFlags.ControlDown)
                        {
                            browser.Reload(true);
                        }
                        else
                        {
                            browser.Reload();
                        }
                        break;

                    case Keys.F12:
                        browser.ShowDevTools();
                        break;
                }
            }

            return false;
        }

        public bool OnPreKeyEvent(
            IWebBrowser browserControl,
            IBrowser browser,
            KeyType type,
            int windowsKeyCode,
            int nativeKeyCode,
            CefEventFlags modifiers,
            bool isSystemKey,
            ref bool isKeyboardShortcut)
        {
            return false;
        }
    }
}
