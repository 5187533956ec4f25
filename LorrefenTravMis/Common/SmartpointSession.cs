using System;
using System.Linq;
using System.Windows;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.Smartpoint.Controls.ConnectionControl;
using Travelport.TravelData.Factory;
using Travelport.TravelData;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// Resolves the agent's currently-signed-in PCC and agent id from the
    /// Smartpoint TE control. Returns empty strings when no TE control /
    /// GalileoDesktopFactory / SessionInformation is reachable.
    ///
    /// Current() takes the GalileoDesktopFactory's configured Pcc first and
    /// falls back to SessionInformation.ActiveArea.SignOnCity when that is empty.
    /// </summary>
    internal class SmartpointSession
    {
        public string Pcc { get; private set; }
        public string AgentId { get; private set; }

        /// <summary>
        /// Diagnostic variant: returns just the PCC string from
        /// GalileoDesktopFactory.Pcc, no AgentId. When the PCC cannot be
        /// resolved, the reason is logged once per change of reason to
        /// %LOCALAPPDATA%\LorrefenAgency\logs\travmis.log.
        /// </summary>
        public static string CurrentPcc()
        {
            try
            {
                var tEControl = UIHelper.Instance.CurrentTEControl;
                if (tEControl == null) return Unknown("no CurrentTEControl");
                if (tEControl.Connection == null) return Unknown("TEControl has no Connection");
                GalileoDesktopFactory factory = tEControl.Connection.CommunicationFactory as GalileoDesktopFactory;
                if (factory == null) return Unknown("CommunicationFactory is not a GalileoDesktopFactory");
                string fromFactory = (factory.Pcc ?? string.Empty).Trim().ToUpperInvariant();
                if (fromFactory.Length == 0) return Unknown("GalileoDesktopFactory.Pcc is empty");
                lastReason = null;
                return fromFactory;
            }
            catch (Exception ex)
            {
                if (lastReason != "throw:" + ex.GetType().Name)
                {
                    lastReason = "throw:" + ex.GetType().Name;
                    DiagnosticLog.Error("SmartpointSession.CurrentPcc", ex);
                }
                return string.Empty;
            }
        }

        private static string lastReason;
        private static string Unknown(string reason)
        {
            if (lastReason != reason)
            {
                lastReason = reason;
                DiagnosticLog.Info("SmartpointSession.CurrentPcc unknown", new { reason = reason });
            }
            return string.Empty;
        }

        public static SmartpointSession Current()
        {
            var result = new SmartpointSession { Pcc = string.Empty, AgentId = string.Empty };

            Travelport.Smartpoint.Controls.TEControl tEControl = UIHelper.Instance.CurrentTEControl;
            if (tEControl == null || tEControl.Connection == null) return result;

            GalileoDesktopFactory factory = tEControl.Connection.CommunicationFactory as GalileoDesktopFactory;
            if (factory == null) return result;

            // Try the old Pcc property first
            result.Pcc = factory.Pcc ?? string.Empty;

            // Get PCC from SessionInformation
            SessionInformation sessionInfo = factory.GetSessionInformation();
            if (sessionInfo != null)
            {
                SessionAreaInformation activeArea = sessionInfo.ActiveArea;
                if (activeArea != null)
                {
                    // Always prefer the agent id from the active area — it's the live session.
                    result.AgentId = activeArea.SignOnIdentifier ?? string.Empty;
                    // Only fall back on the SignOnCity if `factory.Pcc` returned empty.
                    if (string.IsNullOrEmpty(result.Pcc))
                        result.Pcc = activeArea.SignOnCity ?? string.Empty;
                }
            }

            result.Pcc = result.Pcc.Trim().ToUpperInvariant();

            return result;
        }
    }
}
