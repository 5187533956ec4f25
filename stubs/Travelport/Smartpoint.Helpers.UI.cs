// Stand-in for Travelport Smartpoint (the host program, not served): the UI helper of
// Travelport.Smartpoint.Helpers.UI (current terminal, menus, messages, browser windows).
using System.Collections.Generic;
using System.Windows;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Controls;

namespace Travelport.Smartpoint.Helpers.UI
{
    /// <summary>
    /// The host's UI: the current terminal, its menus, its messages and its browser windows.
    /// What the plugin shows is kept in lists that a test can read.
    /// </summary>
    public partial class UIHelper
    {
        private UIHelper()
        {
        }

        public static UIHelper Instance { get; } = new UIHelper();

        /// <summary>The terminal in front; its connection says whether anyone is signed in.</summary>
        public TEControl CurrentTEControl { get; set; }

        /// <summary>The window around the current terminal.</summary>
        // WPF-typed values are held as object so that this class loads where WPF is absent.
        private object terminalWindow;
        private object userControl;

        public FrameworkElement CurrentSmartTerminalWindow
        {
            get { return (FrameworkElement)terminalWindow; }
            set { terminalWindow = value; }
        }

        /// <summary>The host's main user control, which holds the Tools menu.</summary>
        public FrameworkElement CurrentSmartpointUserControl
        {
            get { return (FrameworkElement)userControl; }
            set { userControl = value; }
        }

        /// <summary>Items placed in the Tools menu.</summary>
        public List<object> ToolsMenuItems { get; } = new List<object>();

        /// <summary>Text printed to the terminal.</summary>
        public List<string> TerminalMessages { get; } = new List<string>();

        /// <summary>Pop-up messages shown.</summary>
        public List<string> Popups { get; } = new List<string>();

        /// <summary>Message boxes shown.</summary>
        public List<string> MessageBoxes { get; } = new List<string>();

        /// <summary>The window that owns an element: the element itself when it is a window.</summary>
        public Window GetOwnerWindow(FrameworkElement terminalWindow)
        {
            if (terminalWindow == null)
            {
                return null;
            }
            return terminalWindow as Window ?? Window.GetWindow(terminalWindow);
        }

        /// <summary>A new, not yet shown browser window.</summary>
        public ISmartBrowserWindow CreateNewSmartBrowserWindow(string name)
        {
            return new SmartBrowserWindow { BrowserName = name };
        }

        public void SetMenuItemInToolsMenu(SmartMenuItem item, FrameworkElement userControl)
        {
            ToolsMenuItems.Add(item);
        }

        public void AddMessageInTerminal(string message, TEControl teControl, bool addSom)
        {
            TerminalMessages.Add(message);
        }

        public void ShowPopup(string message, int seconds)
        {
            Popups.Add(message);
        }

        public void ShowMessageBox(string message)
        {
            MessageBoxes.Add(message);
        }

        /// <summary>The address of a carrier's logo; null when there is none.</summary>
        public static string GetAirlineLogoUrl(string carrierCode, bool flag)
        {
            return null;
        }
    }

    /// <summary>
    /// The browser window <see cref="UIHelper.CreateNewSmartBrowserWindow"/> gives: a plain WPF window.
    /// </summary>
    public class SmartBrowserWindow : Window, ISmartBrowserWindow
    {
        /// <summary>The name the plugin asked for.</summary>
        public string BrowserName { get; set; }
    }
}
