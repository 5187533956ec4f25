using System.IO;
using System.Reflection;
using Lorrefen.Stubs.LorrefenApi;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.TravelData.Factory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrefen.Tests
{
    /// <summary>
    /// Starts the stand-ins the way the plugin meets them: a Lorrefen API on a free port that
    /// appsettings.json points at, and a Smartpoint session loaded from a JSON file.
    /// </summary>
    internal static class TestHost
    {
        public static string DataPath(string relative)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(TestHost).Assembly.Location), "Data", relative);
        }

        /// <summary>
        /// Starts an API stand-in with the accounts file, points api_url at it and forgets the
        /// plugin's sign-in state, so the next PluginAuth reads the new address.
        /// </summary>
        public static ApiServer StartApi(string accountsFile)
        {
            string home = TestEnv.Home;
            ApiServer server = new ApiServer(DataPath(accountsFile));
            server.Start(0);
            PointPluginAt(server.BaseUrl);
            return server;
        }

        /// <summary>Writes api_url beside the plugin DLL and drops the PluginAuth singleton.</summary>
        public static void PointPluginAt(string apiUrl)
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(PluginAuth).Assembly.Location), "Configurations");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), new JObject { ["api_url"] = apiUrl }.ToString());
            typeof(PluginAuth).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Keeps an org API key for the PCC in the key store, as an earlier prompt would.</summary>
        public static void StoreKey(string apiUrl, string pcc, string apiKey)
        {
            string home = TestEnv.Home;
            new ApiKeyStore(apiUrl).Set(pcc, apiKey, 0, string.Empty);
        }

        /// <summary>Loads a stand-in Smartpoint session from a file under Data.</summary>
        public static GalileoDesktopFactory LoadSession(string sessionFile)
        {
            string home = TestEnv.Home;
            return HostSession.Load(DataPath(sessionFile));
        }
    }
}
