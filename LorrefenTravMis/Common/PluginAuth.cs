using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lorrefen.TravMis.Mis;
using Lorrefen.TravMis.Views;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// Manages API key and JWT for communicating with Travel Lorrefen API.
    ///
    /// Credentials are scoped to the active PCC. Keys are remembered in
    /// ApiKeyStore, and one session (key + JWT) is cached per PCC for the
    /// process lifetime.
    /// </summary>
    internal class PluginAuth
    {
        private static PluginAuth instance;
        private static readonly object instanceLock = new object();
        private string apiUrl;
        private readonly ApiKeyStore keyStore;

        /// <summary>last non-empty PCC; used when Smartpoint reports none</summary>
        private string lastPcc;

        /// <summary>"pcc|fellback" of the last ResolvePcc that was written to the log (dedupe aid)</summary>
        private string lastLoggedPcc;

        /// <summary>exact-PCC session cache; every access is made under a lock on the dictionary.</summary>
        private readonly Dictionary<string, PccSession> sessions = new Dictionary<string, PccSession>(StringComparer.OrdinalIgnoreCase);

        private PluginAuth()
        {
            LoadConfig();
            this.keyStore = new ApiKeyStore(apiUrl);
        }

        public static PluginAuth Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new PluginAuth();
                    }
                    return instance;
                }
            }
        }

        public string ApiUrl { get { return apiUrl; } }

        /// <summary>
        /// The live Smartpoint PCC, or the last known one when Smartpoint reports none.
        /// </summary>
        public string ActivePcc { get { return ResolvePcc(); } }
        public string SpaUrl { get { return Current.SpaUrl; } }
        public string FrontdeskSpaUrl { get { return SpaUrl; } }
        public string AdminSpaUrl { get { return Current.AdminSpaUrl; } }
        public string ApiKey { get { return Current.ApiKey; } }
        public string Token { get { return Current.Token; } }
        public bool IsAuthenticated { get { return Current.IsAuthenticated; } }
        public PluginPermissions Permissions { get { return Current.Permissions; } }

        public string MisSpaUrl
        {
            get
            {
                var s = Current;
                if (!string.IsNullOrEmpty(s.MisSpaUrl)) return s.MisSpaUrl.TrimEnd('/') + "/";
                if (!string.IsNullOrEmpty(apiUrl)) return BridgeText.Origin(apiUrl) + "/mis/";
                return null;
            }
        }

        public string OrgName { get { return Current.OrgName; } }
        public int EntityId { get { return Current.EntityId; } }
        public bool HasApiKey { get { return !string.IsNullOrEmpty(Current.ApiKey) || keyStore.HasAnyKey; } }

        private PccSession Current { get { return SessionFor(ResolvePcc()); } }

        private string ResolvePcc()
        {
            var live = SmartpointSession.CurrentPcc();
            if (!string.IsNullOrEmpty(live))
            {
                lastPcc = live;
                LogResolved(live, false);
                return live;
            }
            var stale = lastPcc ?? string.Empty;
            LogResolved(stale, true);
            return stale;
        }

        private void LogResolved(string pcc, bool fellBack)
        {
            // Log each resolution only once so the same pcc doesn't repeat per search.
            var sig = pcc + "|" + fellBack;
            if (sig == lastLoggedPcc) return;
            lastLoggedPcc = sig;
            DiagnosticLog.Info("PluginAuth.ResolvePcc", new { pcc = pcc, fellBack = fellBack });
        }

        /// <summary>
        /// Sets the active level's exact PCC and drops that PCC's cached key and JWT
        /// when the keyring no longer holds the key they were issued for.
        /// </summary>
        public bool SetActivePcc(string pcc)
        {
            var p = ApiKeyStore.Normalize(pcc);
            if (p.Length == 0) return false;
            if (!string.Equals(p, lastPcc, StringComparison.OrdinalIgnoreCase))
            {
                lastPcc = p;
                DiagnosticLog.Info("PluginAuth.SetActivePcc", new { pcc = p });
            }
            // Sync every load, not only on PCC change: a key replaced or removed in the
            // keyring under the same PCC must not stay pinned in the session.
            return SyncSessionWithKeyring(p);
        }

        /// <summary>Drops the session's cached key and JWT when the keyring holds a different key for the PCC.</summary>
        private bool SyncSessionWithKeyring(string p)
        {
            PccSession existing;
            lock (sessions)
            {
                if (!sessions.TryGetValue(p, out existing)) return false;
            }
            var cachedKey = existing.ApiKey;
            if (string.IsNullOrEmpty(cachedKey) || existing.Token == null) return false;
            var stored = keyStore.Get(p);
            if (stored != null && stored.ApiKey == cachedKey) return false;
            existing.ResetToken();
            existing.ApiKey = stored != null ? stored.ApiKey : null;
            existing.OrgId = stored != null ? stored.OrgId : 0;
            existing.OrgName = stored != null ? stored.OrgName : null;
            DiagnosticLog.Info("PluginAuth.SessionDropped", new { pcc = p, reason = stored == null ? "key removed from the keyring" : "key replaced in the keyring", orgId = existing.OrgId });
            return true;
        }

        private PccSession SessionFor(string pcc)
        {
            var key = ApiKeyStore.Normalize(pcc);
            lock (sessions)
            {
                PccSession existing;
                if (sessions.TryGetValue(key, out existing)) return existing;
            }
            // Key resolution reads disk; never do it under the lock (two threads may build in parallel).
            var created = new PccSession { Pcc = key };
            var stored = keyStore.Get(key);
            if (stored != null)
            {
                created.ApiKey = stored.ApiKey;
                created.OrgId = stored.OrgId;
                created.OrgName = stored.OrgName;
            }
            lock (sessions)
            {
                PccSession existing;
                if (sessions.TryGetValue(key, out existing)) return existing;
                sessions[key] = created;
                return created;
            }
        }

        /// <summary>
        /// Ensures API key is available for the current PCC.
        /// Triggers ApiKeyDialog (validate-before-store) when no key is saved.
        /// </summary>
        public bool EnsureApiKey()
        {
            var session = Current;
            if (!string.IsNullOrEmpty(session.ApiKey)) return true;

            // Any stored key is enough here: Login's bind step probes every
            // stored key and keeps the one that matches the PCC.
            if (keyStore.HasAnyKey) return true;

            var result = ApiKeyDialog.Prompt(ValidateApiKey, session.Pcc, null);
            if (string.IsNullOrEmpty(result)) return false;

            // Without a PCC the key is stored under the "*" wildcard.
            keyStore.Set(string.IsNullOrEmpty(session.Pcc) ? "*" : session.Pcc, result, 0, string.Empty);
            if (!string.IsNullOrEmpty(session.Pcc)) session.ApiKey = result;
            return true;
        }

        /// <summary>Validate a candidate key against the server. Returns null on success.</summary>
        private string ValidateApiKey(string key)
        {
            var probe = new ApiHttpClient(apiUrl);
            probe.SetApiKey(key);
            var r = probe.Get("/api/v1/plugin/config");
            if (r != null && r["data"] != null) return null;
            if (r != null && r["status"] != null)
            {
                var err = r["error"];
                var msg = (err != null && err.Type == Newtonsoft.Json.Linq.JTokenType.Object) ? err["message"] : err;
                if (msg != null && !string.IsNullOrEmpty(msg.ToString())) return msg.ToString();
                return "The server rejected the request (HTTP " + r["status"] + "). Please try again.";
            }
            return "Couldn't reach Lorrefen Agency at " + apiUrl + ". " +
                   "Check your internet connection. If the address looks wrong, contact your administrator.";
        }

        /// <summary>Clear the stored API keys and re-prompt on next call.</summary>
        public void ClearApiKey()
        {
            keyStore.Clear();
            lock (sessions) { sessions.Clear(); }
        }

        /// <summary>
        /// Login to API with PCC credentials.
        /// </summary>
        public bool Login(string pcc, string agentId)
        {
            // Login recurses once without re-prompting after it heals a stale key.
            return Login(pcc, agentId, true);
        }

        private bool Login(string pcc, string agentId, bool allowReprompt)
        {
            var normPcc = ApiKeyStore.Normalize(pcc);
            if (string.IsNullOrEmpty(normPcc) || string.IsNullOrEmpty(agentId))
            {
                Helper.ShowMessageBox("Login failed: PCC or Agent Sign-On is empty. Ensure you are signed in to a GDS area.");
                return false;
            }
            lastPcc = normPcc; // remember a proven, real PCC for startup fallback
            var s = SessionFor(normPcc);

            try
            {
                if (string.IsNullOrEmpty(s.ApiKey))
                {
                    if (!BindKeyForPcc(s, agentId, allowReprompt, null)) return false;
                    if (s.IsAuthenticated) return true; // BindKeyForPcc already logged in
                }

                var result = PostLogin(s, agentId);
                if (IsLoginSuccess(result))
                {
                    ApplyLogin(s, result);
                    return true;
                }

                if (allowReprompt && (IsInvalidApiKeyError(result) || IsPccMismatch(result)))
                {
                    var bad = s.ApiKey;
                    if (IsInvalidApiKeyError(result)) keyStore.RemoveKey(bad); else keyStore.Remove(normPcc);
                    s.ResetToken(); // session credentials are obsolete, not just the persisted ones
                    s.ApiKey = null;

                    if (!BindKeyForPcc(s, agentId, true, bad)) return false;
                    if (s.IsAuthenticated) return true; // BindKeyForPcc already logged in
                    return Login(normPcc, agentId, false);
                }

                Helper.ShowMessageBox(BuildLoginFailureMessage(result, normPcc, agentId));
                return false;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("PluginAuth.Login", ex, null);
                Helper.ShowMessageBox("Login failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds a key to the PCC, trying each saved key against the server until one
        /// is registered against that PCC. Prompts for a new key only when none of the
        /// saved keys fit.
        /// </summary>
        private bool BindKeyForPcc(PccSession s, string agentId, bool allowPrompt, string excludeKey)
        {
            JObject lastMismatch = null;
            foreach (var candidate in keyStore.CandidateKeys())
            {
                if (candidate == excludeKey) continue;
                s.ApiKey = candidate;
                s.HttpClient = null; // new key -> new header
                var result = PostLogin(s, agentId);
                if (IsLoginSuccess(result))
                {
                    ApplyLogin(s, result);
                    return true;
                }
                if (IsInvalidApiKeyError(result)) { keyStore.RemoveKey(candidate); continue; }
                if (IsPccMismatch(result)) { lastMismatch = result; continue; }

                // Anything else (server down, ...) is not a key fault --
                // the user's key may still be right, so never prompt.
                s.ApiKey = null;
                s.HttpClient = null;
                Helper.ShowMessageBox(BuildLoginFailureMessage(result, s.Pcc, agentId));
                return false;
            }
            s.ApiKey = null;
            s.HttpClient = null;
            if (!allowPrompt)
            {
                Helper.ShowMessageBox(lastMismatch != null
                    ? BuildLoginFailureMessage(lastMismatch, s.Pcc, agentId)
                    : "Plugin API key not configured. Please enter your API key.");
                return false;
            }

            var reason = lastMismatch != null
                ? "PCC " + s.Pcc + " is not registered under the API key saved on this workstation.\n" +
                  "If this PCC belongs to a different agency, enter that agency's API key."
                : null;
            var newKey = ApiKeyDialog.Prompt(ValidateApiKey, s.Pcc, reason);
            if (string.IsNullOrEmpty(newKey)) return false;
            s.ApiKey = newKey;
            keyStore.Set(s.Pcc, newKey, 0, string.Empty);
            return true;
        }

        private JObject PostLogin(PccSession s, string agentId)
        {
            if (s.HttpClient == null)
            {
                s.HttpClient = new ApiHttpClient(apiUrl);
                s.HttpClient.SetApiKey(s.ApiKey);
            }

            var payload = new JObject();
            payload["api_key"] = s.ApiKey;
            payload["pcc"] = s.Pcc;
            payload["agent_id"] = agentId;
            return s.HttpClient.Post("/api/v1/auth/plugin-login", payload);
        }

        private static bool IsLoginSuccess(JObject result)
        {
            return result != null && result["data"] != null && result["data"]["access_token"] != null;
        }

        private void ApplyLogin(PccSession s, JObject result)
        {
            var data = result["data"];

            // Public bearer tokens can be long-lived (28800s); subtract 60s margin so a token
            // that's mid-request when it expires doesn't 401 the user.
            var accessToken = data["access_token"].ToString();
            var expiresIn = data["expires_in"] != null ? data["expires_in"].Value<int>() : 28800;
            var tokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn - 60);

            s.HttpClient.SetBearerToken(accessToken);
            s.SpaUrl = data["spa_url"] != null ? data["spa_url"].ToString() : "";
            s.SmsSpaUrl = data["sms_spa_url"] != null ? data["sms_spa_url"].ToString() : "";
            s.AdminSpaUrl = data["admin_spa_url"] != null ? data["admin_spa_url"].ToString() : "";
            s.MisSpaUrl = data["mis_spa_url"] != null ? data["mis_spa_url"].ToString() : "";
            s.Permissions = new PluginPermissions();
            var permsObj = data["permissions"];
            if (permsObj != null && permsObj.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var po = (JObject)permsObj;
                var eu = po["can_edit_user_settings"];
                var eb = po["can_edit_branding"];
                s.Permissions.CanEditUserSettings = eu != null && eu.Value<bool>();
                s.Permissions.CanEditBranding = eb != null && eb.Value<bool>();
            }

            // The org the PCC API key maps to. Defaulted to 0 when the response
            // doesn't carry it.
            s.OrgId = ReadInt(data["org_id"]);
            s.OrgName = data["org_name"] != null ? data["org_name"].ToString() : null;
            var user = data["user"];
            s.EntityId = 0;
            if (user != null && user.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                s.EntityId = ReadInt(user["user_id"]);
                // Fall back to the user block's embedded copy of the org.
                if (s.OrgId == 0) s.OrgId = ReadInt(user["org_id"]);
                if (string.IsNullOrEmpty(s.OrgName) && user["org_name"] != null) s.OrgName = user["org_name"].ToString();
            }

            keyStore.Set(s.Pcc, s.ApiKey, s.OrgId, s.OrgName);

            s.TokenExpiry = tokenExpiry;
            s.Token = accessToken;
            lastPcc = s.Pcc;
            DiagnosticLog.Info("PluginAuth.Login", new { pcc = s.Pcc, orgId = s.OrgId, orgName = s.OrgName });
        }

        private static int ReadInt(JToken t)
        {
            if (t == null) return 0;
            int n;
            return int.TryParse(t.ToString(), out n) ? n : 0;
        }

        private static bool IsInvalidApiKeyError(JObject result)
        {
            var code = ErrorCode(result);
            if (code == null) return false;
            if (code == "INVALID_API_KEY" || code == "KEY_UNKNOWN" || code == "KEY_INACTIVE" || code == "KEY_MISSING") return true;
            // Some shapes use UNAUTHORIZED with a message that mentions the API key.
            var msg = result["error"]["message"] != null ? result["error"]["message"].ToString() : "";
            return code == "UNAUTHORIZED" && msg.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsPccMismatch(JObject result)
        {
            return ErrorCode(result) == "PCC_MISMATCH";
        }

        private static string ErrorCode(JObject result)
        {
            if (result == null || result["error"] == null) return null;
            var err = result["error"];
            if (err.Type != Newtonsoft.Json.Linq.JTokenType.Object) return null;
            return err["code"] != null ? err["code"].ToString() : "";
        }

        public string BuildAdminUrl(string path)
        {
            var s = Current;
            if (string.IsNullOrEmpty(s.AdminSpaUrl) || string.IsNullOrEmpty(s.Token)) return null;

            var baseUrl = s.AdminSpaUrl.TrimEnd('/');
            var nextPath = Uri.EscapeDataString(path ?? "/");
            return baseUrl + "/#access_token=" + s.Token + "&next=" + nextPath;
        }

        public string GetSpaUrl(string mode)
        {
            var s = Current;
            if (mode == "travsms" && !string.IsNullOrEmpty(s.SmsSpaUrl))
            {
                return s.SmsSpaUrl.TrimEnd('/') + "/";
            }
            if (string.IsNullOrEmpty(s.SpaUrl)) return null;

            var baseUrl = s.SpaUrl.TrimEnd('/') + "/";
            if (!string.IsNullOrEmpty(mode) && mode != "travdoc")
            {
                return baseUrl + "#" + mode;
            }
            return baseUrl;
        }

        private void LoadConfig()
        {
            try
            {
                var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var configPath = Path.Combine(dllDir, "Configurations", "appsettings.json");
                if (File.Exists(configPath))
                {
                    var json = JObject.Parse(File.ReadAllText(configPath));
                    apiUrl = json["api_url"] != null ? json["api_url"].ToString() : "";
                }
            }
            catch (Exception ex) { DiagnosticLog.Error("PluginAuth.LoadSettings", ex, null); }
        }

        private static string BuildLoginFailureMessage(JObject result, string pcc, string agentId)
        {
            if (result == null || result["error"] == null)
                return "Plugin login failed (no response from server). Check connectivity and try again.";

            var err = result["error"];
            if (err.Type != Newtonsoft.Json.Linq.JTokenType.Object)
            {
                // Some server paths emit `error` as a string instead of an
                // object. Surface it instead of silently swallowing.
                var asString = err.ToString();
                if (!string.IsNullOrWhiteSpace(asString))
                    return "Plugin login failed: could not reach the server (" + asString + "). Check connectivity and the api_url setting.";
                return "Plugin login failed: could not reach the server. Check connectivity and the api_url setting.";
            }

            var code = err["code"] != null ? err["code"].ToString() : "";
            var msg = err["message"] != null ? err["message"].ToString() : "Authentication failed";
            var data = err["data"];

            if ((code == "PCC_MISMATCH" || code == "SON_MISMATCH") && data != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Plugin login failed.");
                sb.AppendLine("Show this block to your administrator:");
                sb.AppendLine();
                sb.Append("Code:           ").AppendLine(code);
                if (code == "PCC_MISMATCH")
                {
                    sb.Append("Submitted PCC:  ").AppendLine(string.IsNullOrEmpty(pcc) ? "(empty)" : pcc);
                    sb.Append("Configured:     ").AppendLine(JoinJArray(data["configured_pccs"]));
                }
                else
                {
                    sb.Append("Submitted SON:  ").AppendLine(string.IsNullOrEmpty(agentId) ? "(empty)" : agentId);
                    var submittedLen = data["submitted_length"];
                    if (submittedLen != null) sb.Append("Length:         ").AppendLine(submittedLen.ToString() + " chars (Smartpoint may have truncated a longer SON)");
                    sb.Append("Submitted PCC:  ").AppendLine(string.IsNullOrEmpty(pcc) ? "(empty)" : pcc);
                    sb.Append("Configured:     ").AppendLine(JoinJArray(data["configured_sons"]));
                }
                sb.AppendLine($"Time:           {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();
                sb.AppendLine(msg);
                return sb.ToString();
            }

            return "Login failed: " + (string.IsNullOrEmpty(msg) ? code : msg);
        }

        private static string JoinJArray(Newtonsoft.Json.Linq.JToken arr)
        {
            if (arr == null || arr.Type != Newtonsoft.Json.Linq.JTokenType.Array) return "(none configured)";
            var a = (Newtonsoft.Json.Linq.JArray)arr;
            if (a.Count == 0) return "(none configured)";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < a.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(a[i].ToString());
            }
            return sb.ToString();
        }
    }
}
