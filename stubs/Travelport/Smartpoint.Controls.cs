// Stand-in for Travelport Smartpoint (the host program, not served): the terminal control and the
// menu item of Travelport.Smartpoint.Controls.
using System.Windows;
using System.Windows.Controls;
using Travelport.Smartpoint.Controls.ConnectionControl;

namespace Travelport.Smartpoint.Controls
{
    /// <summary>
    /// One terminal (TE) window of the host, with its connection to the GDS.
    /// </summary>
    public class TEControl
    {
        public TEControl()
        {
        }

        public TEControl(Connection connection, FrameworkElement smartTerminalWindow)
        {
            Connection = connection;
            SmartTerminalWindow = smartTerminalWindow;
        }

        /// <summary>The GDS connection; its factory is null when nobody is signed in.</summary>
        public Connection Connection { get; set; }

        /// <summary>The window that hosts the terminal; its resources hold the menu styles.</summary>
        // Held as object so that this class loads where WPF is absent.
        private object smartTerminalWindow;

        public FrameworkElement SmartTerminalWindow
        {
            get { return (FrameworkElement)smartTerminalWindow; }
            set { smartTerminalWindow = value; }
        }
    }

    /// <summary>
    /// A menu item the host places in its menus, identified by a keyword.
    /// </summary>
    public class SmartMenuItem : MenuItem
    {
        public string Keyword { get; set; }
    }
}
