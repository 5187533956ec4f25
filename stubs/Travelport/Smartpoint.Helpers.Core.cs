// Stand-in for Travelport Smartpoint (the host program, not served): the core helper of
// Travelport.Smartpoint.Helpers.Core, with the host's ready and terminal pre-send events.
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Helpers.UI;

namespace Travelport.Smartpoint.Helpers.Core
{
    /// <summary>
    /// The host's core services: its events and the way to send an entry to the host.
    /// </summary>
    public partial class CoreHelper
    {
        private CoreHelper()
        {
        }

        public static CoreHelper Instance { get; } = new CoreHelper();

        /// <summary>Raised once the host's UI is up.</summary>
        public event EventHandler<CoreHelperEventArgs> OnSmartpointReady;

        /// <summary>The terminal traffic, with its pre-send event.</summary>
        public TerminalCommunication TerminalCommunication { get; } = new TerminalCommunication();

        /// <summary>Every entry given to <see cref="SendHostCommand"/>, in order.</summary>
        public List<string> HostCommands { get; } = new List<string>();

        /// <summary>Lets the dispatcher run what is pending.</summary>
        public void DoEvents()
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        /// <summary>
        /// Sends an entry as if typed: the pre-send event sees it first; an entry it does not
        /// handle goes to the connection's factory, and the reply is printed when asked.
        /// </summary>
        public void SendHostCommand(string command, TEControl teControl, bool showInTE)
        {
            HostCommands.Add(command);
            if (TerminalCommunication.RaiseTerminalPreSend(command))
            {
                return;
            }
            var factory = teControl?.Connection?.CommunicationFactory;
            if (factory == null)
            {
                return;
            }
            var lines = factory.SendTerminalCommand(command);
            if (showInTE && lines != null)
            {
                UIHelper.Instance.AddMessageInTerminal(string.Join(Environment.NewLine, lines), teControl, true);
            }
        }

        /// <summary>Raises <see cref="OnSmartpointReady"/>, as the host does once its UI is up.</summary>
        public void RaiseSmartpointReady()
        {
            OnSmartpointReady?.Invoke(this, new CoreHelperEventArgs());
        }
    }

    /// <summary>
    /// The terminal traffic of the host: entries are announced before they go out.
    /// </summary>
    public class TerminalCommunication
    {
        /// <summary>Raised before an entry goes to the host; a handler may set Handled.</summary>
        public event EventHandler<TerminalEventArgs> OnTerminalPreSend;

        /// <summary>Raises <see cref="OnTerminalPreSend"/> for an entry; true when a handler consumed it.</summary>
        public bool RaiseTerminalPreSend(string terminalEntry)
        {
            var args = new TerminalEventArgs(terminalEntry);
            OnTerminalPreSend?.Invoke(this, args);
            return args.Handled;
        }
    }
}
