using Lorrefen.TravMis.Common;
using Lorrefen.Frontdesk.Bridge;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Frontdesk.Views;
using Lorrefen.TravMis.Bridge;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.UI;
using System;
using System.Windows;

namespace Lorrefen.Frontdesk.Common
{
    /// <summary>
    /// Handler class for Input and Output commands.
    /// </summary>
    internal class Handler
    {
        private readonly Utils utils = new Utils();
        private static ISmartBrowserWindow browserWindow;
        private static BrowserView browserView;
        private static ISmartBrowserWindow misWindow;
        private static MisWebView misView;

        public Handler()
        {
        }

        public void HandleInputCommand(TerminalEventArgs e)
        {
            string entry = e.TerminalEntry.ToUpper();

            if (entry == "#FD" || entry == "#BCRM FD" || entry == "#BCRM.FD")
            {
                ShowBrowserWindow(string.Empty);
                Helper.SendTerminalOutput(string.Empty, delay: true);
                e.Handled = true;
            }
            else if (entry == "#FDPNRQ" || entry == "#BCRM FDPNRQ" || entry == "#BCRM.FDPNRQ")
            {
                Travelport.TravelData.BookingFile bookingFile = Helper.GetBookingFile();

                if (bookingFile == null || bookingFile.IsEmpty)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: No booking file open. Retrieve a priced PNR first.", delay: true);
                }
                else
                {
                    ShowBrowserWindow(mode: "pnrq");
                    Helper.SendTerminalOutput(string.Empty, delay: true);
                }

                e.Handled = true;
            }
            else if (entry == "#FDSHOP" || entry == "#BCRM FDSHOP" || entry == "#BCRM.FDSHOP")
            {
                ShowBrowserWindow(mode: "shop");
                Helper.SendTerminalOutput(string.Empty, delay: true);
                e.Handled = true;
            }
            else if (entry == "#FDHYB" || entry == "#BCRM FDHYB" || entry == "#BCRM.FDHYB")
            {
                // Hybrid Quote from Itinerary, based on the current work area.
                Travelport.TravelData.BookingFile bookingFile = Helper.GetBookingFile();

                if (bookingFile == null || bookingFile.IsEmpty)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: No itinerary in the work area. Build or retrieve one first, then run #FDHYB.", delay: true);
                }
                else
                {
                    ShowBrowserWindow(mode: "hybrid");
                    Helper.SendTerminalOutput(string.Empty, delay: true);
                }

                e.Handled = true;
            }
            else if (entry == "#FDSYNC" || entry == "#BCRM FDSYNC" || entry == "#BCRM.FDSYNC")
            {
                // Re-verify Booking from GDS.
                try
                {
                    BookingSyncService.ReVerifyOutcome outcome = new BookingSyncService().ReVerifyCurrent();
                    Helper.SendTerminalOutput(Environment.NewLine + outcome.Text, delay: true);
                    if (outcome.OpenSpa)
                    {
                        ShowBrowserWindow(mode: "sync", locator: outcome.Locator);
                    }
                }
                catch (Exception ex)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: re-verify error — " + ex.Message, delay: true);
                }

                e.Handled = true;
            }
            else if (entry.StartsWith("#FDHMPR") || entry.StartsWith("#BCRM FDHMPR") || entry.StartsWith("#BCRM.FDHMPR"))
            {
                // On-demand sales report. The text after the keyword is passed
                // on as a modifier.
                try
                {
                    int idx = entry.IndexOf("FDHMPR", StringComparison.Ordinal);
                    string modifier = entry.Substring(idx + 6).Trim();
                    Helper.SendTerminalOutput(Environment.NewLine + SalesReportService.RunFromCommand(modifier), delay: true);
                }
                catch (Exception ex)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen sales report: error — " + ex.Message, delay: true);
                }

                e.Handled = true;
            }
            else if (entry == "#FDQSWEEP" || entry == "#BCRM FDQSWEEP" || entry == "#BCRM.FDQSWEEP")
            {
                // Run Queue Sweep Now — manual trigger for the background sweep.
                try
                {
                    SweepOutcome outcome = new QueueSweepService().RunPass(manual: true);
                    Helper.SendTerminalOutput(Environment.NewLine + outcome.Text, delay: true);
                }
                catch (Exception ex)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen queue sweep: error — " + ex.Message, delay: true);
                }

                e.Handled = true;
            }
            else if (entry == "#FDLD" || entry == "#BCRM FDLD" || entry == "#BCRM.FDLD")
            {
                // L/D reconcile pass.
                try
                {
                    LdOutcome outcome = new LdReconcileService().RunPass(manual: true);
                    Helper.SendTerminalOutput(Environment.NewLine + outcome.Text, delay: true);
                }
                catch (Exception ex)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen LD reconcile: error — " + ex.Message, delay: true);
                }

                e.Handled = true;
            }
            else if (entry.StartsWith("#FDQPROBE") || entry.StartsWith("#BCRM FDQPROBE") || entry.StartsWith("#BCRM.FDQPROBE"))
            {
                // Queue-operation diagnostic. The text after the keyword is
                // passed on as a parameter.
                try
                {
                    int idx = entry.IndexOf("FDQPROBE", StringComparison.Ordinal);
                    string param = entry.Substring(idx + 8).Trim();
                    string report = new QueueProbeService().Run(param);
                    Helper.SendTerminalOutput(Environment.NewLine + report, delay: true);
                }
                catch (Exception ex)
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen QProbe: error — " + ex.Message, delay: true);
                }

                e.Handled = true;
            }
            else if (entry == "#FDMIS" || entry == "#BCRM FDMIS" || entry == "#BCRM.FDMIS")
            {
                ShowMisWindow();
                Helper.SendTerminalOutput(string.Empty, delay: true);
                e.Handled = true;
            }
        }

        internal void HandleOutputCommand(TerminalEventArgs e)
        {
        }

        private void ShowBrowserWindow(string mode, string locator = null)
        {
            utils.GetAgencyInformation();

            try
            {
                PluginAuth auth = SignIn();

                if (auth == null)
                {
                    return;
                }

                string spaUrl = auth.FrontdeskSpaUrl;

                if (string.IsNullOrEmpty(spaUrl))
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: Could not determine SPA URL. Check server configuration.", delay: true);
                    return;
                }

                if (!string.IsNullOrEmpty(mode))
                {
                    spaUrl += (spaUrl.IndexOf('?') >= 0 ? "&" : "?") + "mode=" + mode;
                }

                if (!string.IsNullOrEmpty(locator))
                {
                    spaUrl += (spaUrl.IndexOf('?') >= 0 ? "&" : "?") + "locator=" + Uri.EscapeDataString(locator);
                }

                FrontdeskBridge frontdeskBridge = new FrontdeskBridge();
                frontdeskBridge.OnCloseRequested += CloseBrowserWindow;

                Window ownerWindow = UIHelper.Instance.GetOwnerWindow(UIHelper.Instance.CurrentSmartTerminalWindow);
                browserWindow = UIHelper.Instance.CreateNewSmartBrowserWindow("LorrefenFrontdeskBrowser");
                browserWindow.Title = "Lorrefen Frontdesk";
                browserWindow.Width = 980;
                browserWindow.Height = 760;
                browserWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                browserWindow.Owner = ownerWindow;

                browserView = new BrowserView(frontdeskBridge, spaUrl);

                browserWindow.Content = browserView;
                browserWindow.Closed += OnBrowserWindowClosed;
                browserWindow.Show();
            }
            catch (Exception ex)
            {
                Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: " + ex.Message, delay: true);

                if (browserView != null)
                {
                    try
                    {
                        browserView.CloseBrowser();
                    }
                    catch
                    {
                    }
                    browserView = null;
                }

                browserWindow = null;
            }
        }

        /// <summary>
        /// Signs in to Lorrefen for the session's PCC and agent: null when the session
        /// has none, no key was given or the login failed (the login shows its own message).
        /// </summary>
        private PluginAuth SignIn()
        {
            if (string.IsNullOrEmpty(utils.AgencyPCC) || string.IsNullOrEmpty(utils.AgentId))
            {
                Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: Could not read PCC or Agent Sign-On from Smartpoint session. Please ensure you are signed in to a GDS area.", delay: true);
                return null;
            }

            PluginAuth auth = PluginAuth.Instance;

            if (!auth.EnsureApiKey())
            {
                return null;
            }

            if (!auth.IsAuthenticated)
            {
                if (!auth.Login(utils.AgencyPCC, utils.AgentId))
                {
                    return null;
                }
            }

            return auth;
        }

        /// <summary>
        /// Opens the TravMIS page in a browser window, signed in as the Frontdesk window is.
        /// </summary>
        private void ShowMisWindow()
        {
            utils.GetAgencyInformation();

            try
            {
                PluginAuth auth = SignIn();

                if (auth == null)
                {
                    return;
                }

                string misUrl = auth.MisSpaUrl;

                if (string.IsNullOrEmpty(misUrl))
                {
                    Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: Could not determine the TravMIS address. Check server configuration.", delay: true);
                    return;
                }

                if (misWindow != null)
                {
                    misWindow.Close();
                }

                Window ownerWindow = UIHelper.Instance.GetOwnerWindow(UIHelper.Instance.CurrentSmartTerminalWindow);
                misWindow = UIHelper.Instance.CreateNewSmartBrowserWindow("LorrefenTravMisBrowser");
                misWindow.Title = "Lorrefen TravMIS";
                misWindow.Width = 980;
                misWindow.Height = 760;
                misWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                misWindow.Owner = ownerWindow;

                misView = new MisWebView(misUrl);

                misWindow.Content = misView;
                misWindow.Closed += OnMisWindowClosed;
                misWindow.Show();
            }
            catch (Exception ex)
            {
                Helper.SendTerminalOutput(Environment.NewLine + "Lorrefen Frontdesk: " + ex.Message, delay: true);
                OnMisWindowClosed(null, EventArgs.Empty);
            }
        }

        private void OnMisWindowClosed(object sender, EventArgs e)
        {
            if (misWindow != null)
            {
                misWindow.Closed -= OnMisWindowClosed;
            }

            if (misView != null)
            {
                misView.CloseBrowser();
                misView = null;
            }

            misWindow = null;
        }

        private void OnBrowserWindowClosed(object sender, EventArgs e)
        {
            if (browserWindow != null)
            {
                browserWindow.Closed -= OnBrowserWindowClosed;
            }

            if (browserView != null)
            {
                browserView.CloseBrowser();
                browserView = null;
            }

            browserWindow = null;
        }

        internal static void CloseBrowserWindow()
        {
            if (browserWindow != null)
            {
                browserWindow.Close();
            }
        }
    }
}
