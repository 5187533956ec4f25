using System.Collections.Generic;
using CefSharp;
using Lorrefen.Frontdesk.Common;
using Lorrefen.Frontdesk.Views;
using Xunit;

namespace Lorrefen.Tests
{
    public class BrowserHandlerTests
    {
        private sealed class RecordingBrowser : IBrowser
        {
            public readonly List<string> Calls = new List<string>();

            public void Reload(bool ignoreCache = false)
            {
                Calls.Add(ignoreCache ? "reload-nocache" : "reload");
            }

            public void ShowDevTools()
            {
                Calls.Add("devtools");
            }
        }

        private sealed class RecordingFrame : IFrame
        {
            public bool IsMain { get; set; }
            public readonly List<string> Scripts = new List<string>();

            public void ExecuteJavaScriptAsync(string code, string scriptUrl)
            {
                Scripts.Add(code);
            }
        }

        private static List<string> Press(KeyType type, int key, CefEventFlags flags)
        {
            var browser = new RecordingBrowser();
            bool handled = new KeyBoardHander().OnKeyEvent(null, browser, type, key, 0, flags, false);
            Assert.False(handled);
            return browser.Calls;
        }

        [Fact]
        public void FunctionKeysReloadAndOpenDevToolsOnKeyUpOnly()
        {
            const int F5 = 0x74, F12 = 0x7B, A = 0x41;
            Assert.Equal(new[] { "reload" }, Press(KeyType.KeyUp, F5, CefEventFlags.None));
            Assert.Equal(new[] { "reload-nocache" }, Press(KeyType.KeyUp, F5, CefEventFlags.ControlDown));
            Assert.Equal(new[] { "devtools" }, Press(KeyType.KeyUp, F12, CefEventFlags.None));
            Assert.Empty(Press(KeyType.KeyUp, A, CefEventFlags.None));
            Assert.Empty(Press(KeyType.RawKeyDown, F5, CefEventFlags.None));
        }

        [Fact]
        public void PolyfillRunsInTheMainFrameOnly()
        {
            var handler = new EarlyPolyfillHandler();
            var main = new RecordingFrame { IsMain = true };
            var child = new RecordingFrame { IsMain = false };
            handler.OnContextCreated(null, null, main);
            handler.OnContextCreated(null, null, child);
            handler.OnContextCreated(null, null, null);

            Assert.Single(main.Scripts);
            Assert.Contains("structuredClone", main.Scripts[0]);
            Assert.Empty(child.Scripts);
        }
    }
}
