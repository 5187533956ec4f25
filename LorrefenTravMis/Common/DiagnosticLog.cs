using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// Diagnostic log for the Smartpoint plugin. Writes JSON-Lines to
    /// %LOCALAPPDATA%\LorrefenAgency\logs\travmis.log and also emits Windows Event-Log
    /// entries for fatal errors.
    ///
    /// Bounded file size, rotation, and no mid-write crashes. Log writes are never
    /// allowed to throw back into the host caller — Smartpoint should not crash
    /// because our logger can't append a line.
    /// </summary>
    public static class DiagnosticLog
    {
        // 2 MB per file, keep 5 rotations → up to 10 MB on disk per agent.
        private const long MaxFileBytes = 2 * 1024 * 1024;
        private const int MaxRotatedFiles = 5;

        private static readonly object writeLock = new object();
        private const string EventLogSource = "TravMIS";
        private const string EventLogName = "Application";

        public enum LogLevel { Debug, Info, Warn, Error, Fatal }

        /// <summary>
        /// Resolved log directory: %LOCALAPPDATA%\LorrefenAgency\logs. Created on first
        /// call so we're safe even on a fresh profile.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "LorrefenAgency", "logs");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static bool eventLogDisabled = false;
        private static LogLevel minLevel = LogLevel.Info;

        static DiagnosticLog()
        {
            // TRAVDOC_LOG_LEVEL=debug turns on debug-level logging from the
            // environment, without requiring a plugin rebuild.
            try
            {
                string envLevel = Environment.GetEnvironmentVariable("TRAVDOC_LOG_LEVEL");
                if (!string.IsNullOrEmpty(envLevel) && envLevel.Equals("debug", StringComparison.OrdinalIgnoreCase))
                    minLevel = LogLevel.Debug;
            }
            catch { }

            // Create the event-log source at startup. If we don't have permission,
            // silently skip — logging to file continues to work.
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
            }
            catch (System.Security.SecurityException) { eventLogDisabled = true; }
            catch { eventLogDisabled = true; }
        }

        /// <summary>Debug-level event. Filtered out unless TRAVDOC_LOG_LEVEL=debug.</summary>
        public static void Debug(string message, object context = null)
        {
            Write(LogLevel.Debug, "debug", message, null, context);
        }

        public static void Info(string message, object context = null)
        {
            Write(LogLevel.Info, "info", message, null, context);
        }

        public static void Warn(string category, string message, object context = null)
        {
            Write(LogLevel.Warn, category, message, null, context);
        }

        public static void Error(string category, Exception ex, object extra = null)
        {
            string msg = ex != null ? ex.Message : "(null exception)";
            Write(LogLevel.Error, category, msg, ex, extra);
        }

        public static void Fatal(string category, Exception ex, object extra = null)
        {
            string msg = ex != null ? ex.Message : "(null exception)";
            Write(LogLevel.Fatal, category, msg, ex, extra);

            // Only fatal errors go to the Windows Event Log — keeps the Event Viewer
            // noise-free under normal (warn/error) operation.
            if (!eventLogDisabled)
            {
                try
                {
                    string eventMsg = category + ": " + msg;
                    if (ex != null) eventMsg += "\n\n" + ex.ToString();
                    EventLog.WriteEntry(EventLogSource, eventMsg, EventLogEntryType.Error);
                }
                catch { eventLogDisabled = true; }
            }
        }

        /// <summary>
        /// Returns the last <paramref name="n"/> log entries as raw JSON strings.
        /// </summary>
        public static List<string> GetRecentEntries(int n)
        {
            var entries = new List<string>();
            try
            {
                string active = Path.Combine(LogDirectory, "travmis.log");
                if (!File.Exists(active)) return entries;
                string[] lines = File.ReadAllLines(active);
                int start = Math.Max(0, lines.Length - n);
                for (int i = start; i < lines.Length; i++) entries.Add(lines[i]);
            }
            catch { }
            return entries;
        }

        // ─── Internals ───

        private static void Write(LogLevel level, string category, string message, Exception ex, object context)
        {
            if (level < minLevel) return;
            try
            {
                var line = new JObject
                {
                    ["ts"] = DateTime.UtcNow.ToString("o"),
                    ["level"] = level.ToString().ToLowerInvariant(),
                    ["category"] = category ?? "",
                    ["message"] = message ?? ""
                };
                if (ex != null) line["exception"] = DescribeException(ex, 0);
                if (context != null)
                {
                    try { line["context"] = JToken.FromObject(context); }
                    catch { line["context"] = context.ToString(); }
                }

                string serialized = line.ToString(Formatting.None);
                lock (writeLock)
                {
                    string activePath = Path.Combine(LogDirectory, "travmis.log");
                    RotateIfNeeded(activePath);
                    File.AppendAllText(activePath, serialized + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Never let a log write bring down the host — this plugin runs inside
                // Smartpoint.
            }
        }

        private static JObject DescribeException(Exception ex, int depth)
        {
            var obj = new JObject
            {
                ["type"] = ex.GetType().FullName,
                ["message"] = ex.Message,
                ["stack"] = ex.StackTrace ?? ""
            };
            if (ex.InnerException != null && depth < 4)
                obj["inner"] = DescribeException(ex.InnerException, depth + 1);
            return obj;
        }

        private static void RotateIfNeeded(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var fi = new FileInfo(path);
                if (fi.Length < MaxFileBytes) return;

                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                string rotated = Path.Combine(LogDirectory, "travmis-" + stamp + ".log");
                File.Move(path, rotated);

                var existing = Directory.GetFiles(LogDirectory, "travmis-*.log")
                    .OrderByDescending(f => f).ToList();
                foreach (var stale in existing.Skip(MaxRotatedFiles))
                {
                    try { File.Delete(stale); } catch { }
                }
            }
            catch { }
        }
    }
}
