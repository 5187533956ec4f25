// Stand-in for Travelport Smartpoint (the host program, not served): the plugin attribute,
// the plugin base class, the event arguments and the browser-window contract of Travelport.Smartpoint.Common.
using System;
using System.Windows;

namespace Travelport.Smartpoint.Common
{
    /// <summary>
    /// Marks a class as a Smartpoint plugin and carries its credits.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class SmartPointPluginAttribute : Attribute
    {
        public string Developer { get; set; }

        public string Company { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public string Build { get; set; }
    }

    /// <summary>
    /// Base class of a plugin: the host creates it and calls <see cref="Execute"/>.
    /// </summary>
    public abstract class HostPlugin
    {
        public abstract void Execute();
    }

    /// <summary>
    /// One terminal entry on its way to the host; set <see cref="Handled"/> to keep it from the host.
    /// </summary>
    public class TerminalEventArgs : EventArgs
    {
        public TerminalEventArgs()
        {
        }

        public TerminalEventArgs(string terminalEntry)
        {
            TerminalEntry = terminalEntry;
        }

        public string TerminalEntry { get; set; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// Arguments of the host's core events (such as Smartpoint being ready).
    /// </summary>
    public class CoreHelperEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A browser window the host opens for a plugin; a <see cref="Window"/> subclass implements it as is.
    /// </summary>
    public interface ISmartBrowserWindow
    {
        string Title { get; set; }

        double Width { get; set; }

        double Height { get; set; }

        WindowStartupLocation WindowStartupLocation { get; set; }

        Window Owner { get; set; }

        object Content { get; set; }

        event EventHandler Closed;

        void Show();

        void Close();
    }
}
