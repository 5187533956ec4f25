/*
 * Static shortcuts to the Smartpoint helper singletons, all working against
 * UIHelper.Instance.CurrentTEControl. They read the Galileo factory and PCC, refresh the booking
 * file, write messages to the terminal, and send host commands. The delayed variants queue work on
 * the WPF dispatcher instead of running it on the calling thread.
 */
using System;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Controls.ConnectionControl;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.Smartpoint.Helpers.PNR;
using Travelport.Smartpoint.Helpers.UI;

namespace Lorrefen.TravMis.Common
{
    public static class Helper
    {
        public static GalileoDesktopFactory GetDesktopFactory()
        {
            // Returns null when there is no current control or connection, or when the factory is
            // some other type.
            return UIHelper.Instance.CurrentTEControl?.Connection?.CommunicationFactory as GalileoDesktopFactory;
        }

        public static object GetCurrentConnection()
        {
            // Unlike GetDesktopFactory, this dereferences CurrentTEControl directly, so a null
            // control throws instead of returning null.
            return UIHelper.Instance.CurrentTEControl.Connection;
        }

        /// <summary>
        /// Returns the factory's cached .Pcc; if it's blank, falls back to the live
        /// session's active-area AgentPcc (via factory.GetSessionInformation()).
        /// Returns an empty string when neither is available.
        /// </summary>
        public static string ResolvePcc(GalileoDesktopFactory factory)
        {
            if (factory == null) return string.Empty;

            try
            {
                string cached = factory.Pcc;
                // A whitespace-only Pcc such as "   " falls through to the live session, while "
                // ABC1 " returns ABC1. Each source has its own try, so an exception from Pcc still
                // lets the session be tried.
                if (!string.IsNullOrEmpty(cached) && cached.Trim().Length > 0)
                    return cached.Trim();
            }
            catch { /* fall through */ }

            try
            {
                SessionInformation si = factory.GetSessionInformation();
                if (si != null && si.ActiveArea != null)
                {
                    string live = si.ActiveArea.AgentPcc;
                    if (!string.IsNullOrEmpty(live) && live.Trim().Length > 0)
                        return live.Trim();
                }
            }
            catch { /* fall through */ }

            return string.Empty;
        }

        public static BookingFile GetBookingFile()
        {
            TEControl connectionControl = UIHelper.Instance.CurrentTEControl;

            // Only a Galileo factory gets a refreshed booking file; any other connection state
            // returns null.
            if (connectionControl?.Connection?.CommunicationFactory is GalileoDesktopFactory)
            {
                return PnrHelper.Instance.RefreshCurrentBookingFile(true, connectionControl, connectionControl.Connection);
            }

            return null;
        }

        public static void SendTerminalOutput(String msg, Boolean addSOM = true, Boolean delay = false)
        {
            // The queued call runs SendTerminalOutput with delay left false, so it writes directly
            // instead of re-queuing. It always passes addSOM as true, whatever the caller gave.
            if (delay) { DebugOutput(msg); return; }
            UIHelper.Instance.AddMessageInTerminal(msg, UIHelper.Instance.CurrentTEControl, addSOM);
        }

        /// <summary>
        /// Echoes the supplied message into the Smartpoint terminal at normal
        /// priority (BeginInvoke, not Send-and-block) so the calling thread
        /// is not blocked.
        /// </summary>
        public static void DebugOutput(String msg)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (System.Action)(() => SendTerminalOutput(msg, true)));
        }

        public static void SendTerminalCommand(string command, Boolean showInTE = true, Boolean delay = false)
        {
            // The queued call omits delay, so it sends immediately rather than looping; showInTE
            // is preserved.
            if (delay)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    (System.Action)(() => SendTerminalCommand(command, showInTE)));
                return;
            }
            CoreHelper.Instance.SendHostCommand(command, UIHelper.Instance.CurrentTEControl, showInTE);
        }

        public static void ShowPopup(string msg, int seconds = 10)
        {
            UIHelper.Instance.ShowPopup(msg, seconds);
        }

        public static void ShowMessageBox(string msg)
        {
            UIHelper.Instance.ShowMessageBox(msg);
        }
    }



}
