using System.Linq;
using Lorrefen.Stubs.LorrefenApi;
using Lorrefen.TravMis.Bridge;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.UI;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>Sign-in to Lorrefen through PluginAuth with the PCC's key already in the store.</summary>
    public class PluginAuthTests
    {
        private const string LiveKey = "lf_harbourline_live_7c41";
        private const string NewKey = "lf_harbourline_new_2d90";
        private const string LoginPath = "/api/v1/auth/plugin-login";

        private static Utils SignedInAgent()
        {
            TestHost.LoadSession("Auth/session.json");
            Utils utils = new Utils();
            utils.GetAgencyInformation();
            return utils;
        }

        [Fact]
        public void LoginWithStoredKeyGivesTokenAddressesAndOrgAndTheMisPageGetsThem()
        {
            using (ApiServer server = TestHost.StartApi("Auth/accounts.json"))
            {
                Utils agent = SignedInAgent();
                TestHost.StoreKey(server.BaseUrl, "3XK1", LiveKey);
                MisBridge bridge = new MisBridge();
                Assert.Equal("Not signed in", (string)JObject.Parse(bridge.GetAuthInfo())["error"]);

                PluginAuth auth = PluginAuth.Instance;
                Assert.True(auth.Login(agent.AgencyPCC, agent.AgentId));

                Assert.True(auth.IsAuthenticated);
                Assert.StartsWith("lf.", auth.Token);
                Assert.Equal("https://app.lorrefen.example/frontdesk", auth.SpaUrl);
                Assert.Equal(auth.SpaUrl, auth.FrontdeskSpaUrl);
                Assert.Equal("https://app.lorrefen.example/admin", auth.AdminSpaUrl);
                Assert.Equal("https://app.lorrefen.example/mis/", auth.MisSpaUrl);
                Assert.Equal("Harbourline Travel", auth.OrgName);
                Assert.Equal(7001, auth.EntityId);
                Assert.Equal(101, new ApiKeyStore(server.BaseUrl).Get("3XK1").OrgId);
                Assert.Empty(UIHelper.Instance.MessageBoxes);
                JObject sent = (JObject)server.Requests().Single(r => (string)r["path"] == LoginPath)["body"];
                Assert.Equal(new[] { LiveKey, "3XK1", "ZZA" }, new[] { (string)sent["api_key"], (string)sent["pcc"], (string)sent["agent_id"] });

                JObject info = JObject.Parse(bridge.GetAuthInfo());
                Assert.Equal(auth.Token, (string)info["token"]);
                Assert.Equal(server.BaseUrl, (string)info["api_url"]);
                Assert.Equal("3XK1", (string)info["pcc"]);
                Assert.Equal(7001, (int)info["entity_id"]);
                Assert.Equal("Harbourline Travel", (string)info["org_name"]);
            }
        }

        [Fact]
        public void SignOnTheOrgLacksShowsTheAdminBlockAndAServerDownSaysItCouldNotReachIt()
        {
            using (ApiServer server = TestHost.StartApi("Auth/accounts.json"))
            {
                SignedInAgent();
                TestHost.StoreKey(server.BaseUrl, "3XK1", LiveKey);

                Assert.False(PluginAuth.Instance.Login("3XK1", "ZZQX"));
                string block = UIHelper.Instance.MessageBoxes.Single();
                Assert.Contains("Show this block to your administrator", block);
                Assert.Contains("Code:           SON_MISMATCH", block);
                Assert.Contains("Submitted SON:  ZZQX", block);
                Assert.Contains("Length:         4 chars", block);
                Assert.Contains("Configured:     ZZA", block);
                Assert.False(PluginAuth.Instance.IsAuthenticated);
                Assert.Null(PluginAuth.Instance.Token);
            }

            string closed = "http://127.0.0.1:" + ApiServer.FreePort();
            TestHost.PointPluginAt(closed);
            Utils agent = SignedInAgent();
            TestHost.StoreKey(closed, "3XK1", LiveKey);
            Assert.False(PluginAuth.Instance.Login(agent.AgencyPCC, agent.AgentId));
            Assert.StartsWith("Plugin login failed: could not reach the server (", UIHelper.Instance.MessageBoxes.Single());
            Assert.Null(PluginAuth.Instance.Token);
            Assert.Equal(LiveKey, new ApiKeyStore(closed).Get("3XK1").ApiKey);

            // With no terminal in front there is no agency to read, and nothing throws.
            UIHelper.Instance.CurrentTEControl = null;
            Utils none = new Utils();
            none.GetAgencyInformation();
            Assert.Null(none.AgencyPCC);
        }

        [Fact]
        public void SetActivePccDropsAReplacedKeysSessionAndClearApiKeyForgetsKeysAndSessions()
        {
            using (ApiServer server = TestHost.StartApi("Auth/accounts.json"))
            {
                Utils agent = SignedInAgent();
                TestHost.StoreKey(server.BaseUrl, "3XK1", LiveKey);
                PluginAuth auth = PluginAuth.Instance;
                Assert.True(auth.Login(agent.AgencyPCC, agent.AgentId));
                Assert.False(auth.SetActivePcc("3XK1"));
                Assert.True(auth.IsAuthenticated);

                TestHost.StoreKey(server.BaseUrl, "3XK1", NewKey);
                Assert.True(auth.SetActivePcc(" 3xk1 "));
                Assert.False(auth.IsAuthenticated);
                Assert.Equal(NewKey, auth.ApiKey);
                Assert.True(auth.Login(agent.AgencyPCC, agent.AgentId));
                Assert.Equal(NewKey, (string)server.Requests().Last(r => (string)r["path"] == LoginPath)["api_key"]);

                auth.ClearApiKey();
                Assert.False(auth.IsAuthenticated);
                Assert.Null(auth.Token);
                Assert.False(auth.HasApiKey);
                Assert.False(new ApiKeyStore(server.BaseUrl).HasAnyKey);
                Assert.Equal("Not signed in", (string)JObject.Parse(new MisBridge().GetAuthInfo())["error"]);
            }
        }
    }
}
