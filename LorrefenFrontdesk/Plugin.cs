using System;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.Core;

namespace Lorrefen.Frontdesk
{
    [SmartPointPlugin(
        Developer = "AlveTix Solutions",
        Company = "AlveTix Solutions Limited",
        Description = "Lorrefen Frontdesk — Quote from PNR",
        Version = "1.00",
        Build = "000")]
    public class Plugin : HostPlugin
    {
        private Handler handler;

        /// <summary>
        /// Entry point called by Smartpoint.
        /// </summary>
        public override void Execute()
        {
            AssemblyRedirector.Install();
            GlobalExceptionHandler.Install();
            DiagnosticLog.Info("Lorrefen Frontdesk starting", new { version = "1.00", engine = "cef" });

            CoreHelper.Instance.OnSmartpointReady += OnSmartpointReady;

            handler = new Handler();
        }

        /// <summary>
        /// Register menu items (called after Smartpoint UI is ready).
        /// </summary>
        public void AddMenuItems()
        {
            ShellHelper.CreateToolsMenuItem();
            ShellHelper.AddMenuItems("Sales Home", "Sales Home", "#BCRM.FD", string.Empty);
            ShellHelper.AddMenuItems("Quote from PNR", "Quote from PNR", "#BCRM.FDPNRQ", string.Empty);
            ShellHelper.AddMenuItems("Flight Shopping Quote", "Flight Shopping Quote", "#BCRM.FDSHOP", string.Empty);
            ShellHelper.AddMenuItems("Re-verify Booking from GDS", "Re-verify Booking from GDS", "#BCRM.FDSYNC", string.Empty);
        }

        private void OnSmartpointReady(object sender, CoreHelperEventArgs e)
        {
            AddMenuItems();
            CoreHelper.Instance.TerminalCommunication.OnTerminalPreSend += OnTerminalPreSend;

            // Background queue sweep.
            Lorrefen.Frontdesk.Sales.QueueSweepScheduler.Start();
        }

        /// <summary>
        /// Notes consultant terminal activity for the background sweep, then
        /// hands the entry to the command handler.
        /// </summary>
        private void OnTerminalPreSend(object sender, TerminalEventArgs e)
        {
            Lorrefen.Frontdesk.Sales.QueueSweepScheduler.NoteConsultantActivity();
            handler.HandleInputCommand(e);
        }
    }
}
