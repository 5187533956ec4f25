using System;
using System.IO;

namespace Lorrefen.Tests
{
    /// <summary>
    /// Points the per-user folders (key store, log) at a temporary folder, once per run.
    /// </summary>
    internal static class TestEnv
    {
        private static readonly object gate = new object();
        private static string home;

        public static string Home
        {
            get
            {
                lock (gate)
                {
                    if (home == null)
                    {
                        home = Path.Combine(Path.GetTempPath(), "lorrefen-tests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(home);
                        Environment.SetEnvironmentVariable("HOME", home);
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
                        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
                    }
                    return home;
                }
            }
        }
    }
}
