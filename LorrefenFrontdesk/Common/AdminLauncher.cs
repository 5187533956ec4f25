using System;
using System.Diagnostics;
using Lorrefen.TravMis.Common;

namespace Lorrefen.Frontdesk.Common
{
    /// <summary>
    /// Opens a link the embedded page asked to pop up in the system's browser. A link
    /// inside the admin SPA is opened signed in, through PluginAuth.BuildAdminUrl.
    /// Runs on a browser thread: failures are logged, never thrown.
    /// </summary>
    internal static class AdminLauncher
    {
        public static void OpenTargetUrl(string targetUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(targetUrl)) return;

                string url = targetUrl;
                PluginAuth auth = PluginAuth.Instance;
                string adminBase = (auth.AdminSpaUrl ?? string.Empty).TrimEnd('/');

                if (adminBase.Length > 0 && targetUrl.StartsWith(adminBase, StringComparison.OrdinalIgnoreCase))
                {
                    string path = targetUrl.Substring(adminBase.Length).TrimStart('#');
                    url = auth.BuildAdminUrl(path.Length == 0 ? "/" : path) ?? targetUrl;
                }

                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                DiagnosticLog.Info("AdminLauncher.OpenTargetUrl", new { target = targetUrl, admin = url != targetUrl });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("AdminLauncher.OpenTargetUrl", ex, new { target = targetUrl });
            }
        }
    }
}
