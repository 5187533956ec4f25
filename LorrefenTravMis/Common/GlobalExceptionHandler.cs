using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// Installs process-wide exception guards so uncaught crashes don't take down
    /// Smartpoint itself. Every unhandled throw inside the plugin hits one of these
    /// handlers, which logs to DiagnosticLog (fatal ones also go to the Windows Event Log)
    /// and, where possible, marks the exception as handled so the host process survives.
    ///
    /// Idempotent — safe to call more than once.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        private static bool installed = false;

        public static void Install()
        {
            if (installed) return;
            installed = true;

            // Last-chance handler for exceptions thrown on any thread; logged as fatal.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                DiagnosticLog.Fatal("AppDomain.UnhandledException", ex, new { isTerminating = e.IsTerminating });
            };

            // Smartpoint hosts us inside a WPF context. DispatcherUnhandledException
            // fires on any UI thread throwing inside an event handler.
            try
            {
                if (Application.Current != null)
                {
                    Application.Current.DispatcherUnhandledException += (s, e) =>
                    {
                        DiagnosticLog.Fatal("Dispatcher.UnhandledException", e.Exception);
                        e.Handled = true;
                    };
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("GlobalExceptionHandler.Install", "Could not attach DispatcherUnhandledException: " + ex.Message);
            }

            // async void / fire-and-forget Task exceptions that never got observed.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                DiagnosticLog.Error("TaskScheduler.UnobservedException", e.Exception);
                e.SetObserved();
            };

            DiagnosticLog.Info("GlobalExceptionHandler installed");
        }
    }
}
