// Stand-in for the Lorrefen API server (not available here): an HttpListener on 127.0.0.1 that
// answers the plugin's /api/v1 calls from the accounts it was given and from what it was sent.
// This file holds the listener, the routing, the accounts, the API-key check, config and login.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Stubs.LorrefenApi
{
    /// <summary>
    /// The stand-in Lorrefen server. Built from an accounts document (a file path or a JObject),
    /// started on a port with <see cref="Start"/>, stopped with <see cref="Stop"/> or Dispose.
    /// Requests are served on background threads; all state sits behind one lock.
    /// </summary>
    public partial class ApiServer : IDisposable
    {
        private const string Prefix = "/api/v1";

        private readonly object sync = new object();
        private readonly List<Org> orgs = new List<Org>();
        private readonly List<JObject> requests = new List<JObject>();
        private HttpListener listener;
        private Thread loop;
        private int nextBookingId = 1001;
        private int nextOptionId = 5001;
        private int nextReportId = 9001;

        /// <summary>Build the server from the accounts JSON file at <paramref name="accountsPath"/>.</summary>
        public ApiServer(string accountsPath)
            : this(ParseObject(File.ReadAllText(accountsPath)))
        {
        }

        /// <summary>Build the server from an accounts document (see README.md for its shape).</summary>
        public ApiServer(JObject accounts)
        {
            JArray list = accounts != null ? accounts["orgs"] as JArray : null;
            if (list == null) throw new ArgumentException("accounts JSON has no \"orgs\" array");
            foreach (JToken token in list)
            {
                JObject account = token as JObject;
                if (account == null) continue;
                Org org = new Org((JObject)account.DeepClone());
                JArray bookings = account["bookings"] as JArray;
                if (bookings != null)
                {
                    foreach (JToken b in bookings)
                    {
                        if (b is JObject) org.Bookings.Add(HeldBooking((JObject)b));
                    }
                }
                orgs.Add(org);
            }
        }

        /// <summary>The port the server listens on (0 before Start).</summary>
        public int Port { get; private set; }

        /// <summary>The origin to use as the plugin's api_url, e.g. http://127.0.0.1:8765.</summary>
        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>A port on 127.0.0.1 that is free right now.</summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Listen on http://127.0.0.1:<paramref name="port"/>/ (0 picks a free port).</summary>
        public void Start(int port)
        {
            if (listener != null) throw new InvalidOperationException("already started");
            Port = port > 0 ? port : FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            loop = new Thread(Listen) { IsBackground = true, Name = "LorrefenApi" };
            loop.Start();
        }

        /// <summary>Stop listening. Safe to call more than once.</summary>
        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null) return;
            try
            {
                l.Stop();
                l.Close();
            }
            catch (Exception)
            {
            }
            if (loop != null && loop.IsAlive) loop.Join(2000);
            loop = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Every request served so far, oldest first: {method, path, query, api_key, body}.
        /// </summary>
        public List<JObject> Requests()
        {
            lock (sync)
            {
                List<JObject> copy = new List<JObject>();
                foreach (JObject r in requests) copy.Add((JObject)r.DeepClone());
                return copy;
            }
        }

        /// <summary>A copy of the booking the server holds for <paramref name="locator"/>, or null.</summary>
        public JObject FindBooking(string locator)
        {
            lock (sync)
            {
                foreach (Org org in orgs)
                {
                    JObject b = org.FindByLocator(locator);
                    if (b != null) return (JObject)b.DeepClone();
                }
                return null;
            }
        }

        private void Listen()
        {
            HttpListener l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (sync)
                {
                    reply = Handle(ctx.Request, body);
                }
            }
            catch (InvalidOperationException ex)
            {
                // A JSON value where the endpoint reads an object's fields.
                reply = Fail(400, "BAD_REQUEST", ex.Message);
            }
            catch (Exception ex)
            {
                reply = Fail(500, "INTERNAL_ERROR", ex.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body.ToString(Formatting.None));
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception)
            {
            }
        }

        private Reply Handle(HttpListenerRequest request, string rawBody)
        {
            string method = request.HttpMethod.ToUpperInvariant();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string apiKey = (request.Headers["X-API-Key"] ?? string.Empty).Trim();

            JObject body = null;
            bool bodyOk = true;
            if (method == "POST")
            {
                try
                {
                    body = ParseObject(rawBody);
                }
                catch (Exception)
                {
                    bodyOk = false;
                }
            }

            JObject logged = new JObject();
            logged["method"] = method;
            logged["path"] = path;
            logged["query"] = request.Url.Query.TrimStart('?');
            logged["api_key"] = apiKey;
            logged["body"] = body != null ? (JToken)body.DeepClone() : JValue.CreateNull();
            requests.Add(logged);

            if (!path.StartsWith(Prefix + "/", StringComparison.Ordinal))
                return Fail(404, "NOT_FOUND", "No endpoint at " + path + ".");
            string route = path.Substring(Prefix.Length);

            bool isPost;
            if (route == "/auth/plugin-login" || route == "/plugin/queue-events" || route == "/plugin/ld-snapshot"
                || route == "/plugin/ld-attribution" || route == "/plugin/pnr-sync" || route == "/plugin/fare-shop-options"
                || route == "/plugin/book-option" || route == "/plugin/sales-report")
            {
                isPost = true;
            }
            else if (route == "/plugin/config" || route == "/plugin/queue-config" || route == "/plugin/sweep-status"
                || route.StartsWith("/plugin/quote-option/", StringComparison.Ordinal))
            {
                isPost = false;
            }
            else
            {
                return Fail(404, "NOT_FOUND", "No endpoint at " + path + ".");
            }
            if ((method == "POST") != isPost)
                return Fail(405, "METHOD_NOT_ALLOWED", method + " is not allowed on " + path + ".");
            if (isPost && !bodyOk)
                return Fail(400, "BAD_REQUEST", "The request body must be a JSON object.");

            if (route == "/auth/plugin-login") return PluginLogin(body, apiKey);

            Org org;
            Reply denied = Authenticate(apiKey, out org);
            if (denied != null) return denied;

            switch (route)
            {
                case "/plugin/config": return PluginConfig(org);
                case "/plugin/queue-config": return QueueConfig(org, request.QueryString);
                case "/plugin/queue-events": return QueueEvents(org, body);
                case "/plugin/sweep-status": return SweepStatus(org);
                case "/plugin/ld-snapshot": return LdSnapshot(org, body);
                case "/plugin/ld-attribution": return LdAttribution(org, body);
                case "/plugin/pnr-sync": return PnrSync(org, body);
                case "/plugin/fare-shop-options": return FareShopOptions(org, body);
                case "/plugin/book-option": return BookOption(org, body);
                case "/plugin/sales-report": return SalesReport(org, body);
            }
            return QuoteOption(org, route.Substring("/plugin/quote-option/".Length));
        }

        /// <summary>Find the org of an API key; a reply when the key is missing, unknown or inactive.</summary>
        private Reply Authenticate(string key, out Org org)
        {
            org = null;
            if (string.IsNullOrEmpty(key)) return Fail(401, "KEY_MISSING", "No API key was sent (X-API-Key).");
            foreach (Org o in orgs)
            {
                JArray keys = o.Account["api_keys"] as JArray;
                if (keys == null) continue;
                foreach (JToken k in keys)
                {
                    if (Str(k["key"]) != key) continue;
                    if (!Bool(k["active"], true))
                        return Fail(401, "KEY_INACTIVE", "This API key has been deactivated.");
                    org = o;
                    return null;
                }
            }
            return Fail(401, "INVALID_API_KEY", "The API key is not recognised.");
        }

        private Reply PluginConfig(Org org)
        {
            JObject data = new JObject();
            data["org_id"] = org.Id;
            data["org_name"] = org.Name;
            data["pccs"] = new JArray(org.Pccs().ToArray());
            data["currencies"] = new JArray(org.Currencies().ToArray());
            return Ok(data);
        }

        private Reply PluginLogin(JObject body, string headerKey)
        {
            string key = Str(body["api_key"]);
            if (key.Length == 0) key = headerKey;
            Org org;
            Reply denied = Authenticate(key, out org);
            if (denied != null) return denied;

            string pcc = Str(body["pcc"]).ToUpperInvariant();
            List<string> pccs = org.Pccs();
            if (!pccs.Contains(pcc))
            {
                JObject mismatch = new JObject();
                mismatch["configured_pccs"] = new JArray(pccs.ToArray());
                return Fail(403, "PCC_MISMATCH", "PCC " + pcc + " is not registered under this API key.", mismatch);
            }

            string son = Str(body["agent_id"]).ToUpperInvariant();
            List<string> sons = Upper(org.Account["sign_ons"]);
            if (!sons.Contains(son))
            {
                JObject mismatch = new JObject();
                mismatch["configured_sons"] = new JArray(sons.ToArray());
                mismatch["submitted_length"] = son.Length;
                return Fail(403, "SON_MISMATCH", "Sign-on " + son + " is not configured for this organisation.", mismatch);
            }

            byte[] random = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }

            JObject data = new JObject();
            data["access_token"] = "lf." + BitConverter.ToString(random).Replace("-", string.Empty).ToLowerInvariant();
            data["expires_in"] = IntOf(org.Account["token_expires_in"], 28800);
            data["spa_url"] = Str(org.Account["spa_url"]);
            data["admin_spa_url"] = Str(org.Account["admin_spa_url"]);
            data["mis_spa_url"] = Str(org.Account["mis_spa_url"]);
            data["sms_spa_url"] = Str(org.Account["sms_spa_url"]);
            JObject perms = new JObject();
            JToken p = org.Account["permissions"];
            perms["can_edit_user_settings"] = Bool(p != null ? p["can_edit_user_settings"] : null, false);
            perms["can_edit_branding"] = Bool(p != null ? p["can_edit_branding"] : null, false);
            data["permissions"] = perms;
            data["org_id"] = org.Id;
            data["org_name"] = org.Name;
            JObject user = new JObject();
            user["user_id"] = IntOf(org.Account["user_id"], 0);
            user["org_id"] = org.Id;
            user["org_name"] = org.Name;
            data["user"] = user;
            return Ok(data);
        }

        /// <summary>A booking record from the accounts file, with a booking_id assigned.</summary>
        private JObject HeldBooking(JObject source)
        {
            JObject b = (JObject)source.DeepClone();
            int id = IntOf(b["booking_id"], 0);
            if (id <= 0)
            {
                id = nextBookingId++;
            }
            else if (id >= nextBookingId)
            {
                nextBookingId = id + 1;
            }
            b["booking_id"] = id;
            b["locator"] = Str(b["locator"]).ToUpperInvariant();
            b["pcc"] = Str(b["pcc"]).ToUpperInvariant();
            b["status"] = Str(b["status"]).Length > 0 ? Str(b["status"]).ToLowerInvariant() : "active";
            JArray tickets = new JArray();
            JArray given = b["tickets"] as JArray;
            if (given != null)
            {
                foreach (JToken t in given)
                {
                    JObject ticket = new JObject();
                    ticket["ticket_number"] = Digits(Str(t["ticket_number"]));
                    ticket["status"] = Str(t["status"]).Length > 0 ? Str(t["status"]).ToUpperInvariant() : "ISSUED";
                    ticket["issue_date"] = DateKey(t["issue_date"]);
                    tickets.Add(ticket);
                }
            }
            b["tickets"] = tickets;
            return b;
        }

        private static Reply Ok(JObject data)
        {
            JObject body = new JObject();
            body["data"] = data;
            return new Reply { Status = 200, Body = body };
        }

        private static Reply Fail(int status, string code, string message, JObject data = null)
        {
            JObject error = new JObject();
            error["code"] = code;
            error["message"] = message;
            if (data != null) error["data"] = data;
            JObject body = new JObject();
            body["error"] = error;
            return new Reply { Status = status, Body = body };
        }

        private static Reply PccMismatch(Org org, string pcc)
        {
            JObject data = new JObject();
            data["configured_pccs"] = new JArray(org.Pccs().ToArray());
            return Fail(403, "PCC_MISMATCH", "PCC " + pcc + " is not registered under this API key.", data);
        }

        /// <summary>Parse a JSON object, keeping date-like strings as strings.</summary>
        private static JObject ParseObject(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? string.Empty)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        private static string Str(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return string.Empty;
            if (t.Type == JTokenType.Date) return t.Value<DateTime>().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return (t.ToString() ?? string.Empty).Trim();
        }

        private static int IntOf(JToken t, int fallback)
        {
            int n;
            return int.TryParse(Str(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        private static double? Num(JToken t)
        {
            double d;
            if (double.TryParse(Str(t), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        private static bool Bool(JToken t, bool fallback)
        {
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            bool b;
            return bool.TryParse(Str(t), out b) ? b : fallback;
        }

        private static List<string> Upper(JToken arr)
        {
            List<string> result = new List<string>();
            JArray a = arr as JArray;
            if (a == null) return result;
            foreach (JToken t in a)
            {
                string s = Str(t).ToUpperInvariant();
                if (s.Length > 0 && !result.Contains(s)) result.Add(s);
            }
            return result;
        }

        private static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? string.Empty)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A date token as yyyy-MM-dd, or "" when it does not parse.</summary>
        private static string DateKey(JToken t)
        {
            DateTime d;
            if (!DateTime.TryParse(Str(t), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return string.Empty;
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>One response: HTTP status and JSON body.</summary>
        private class Reply
        {
            public int Status;
            public JObject Body;
        }

        /// <summary>One organisation: its account entry and the bookings the server holds for it.</summary>
        private class Org
        {
            public readonly JObject Account;
            public readonly List<JObject> Bookings = new List<JObject>();

            public Org(JObject account)
            {
                Account = account;
            }

            public int Id
            {
                get { return IntOf(Account["org_id"], 0); }
            }

            public string Name
            {
                get { return Str(Account["org_name"]); }
            }

            public List<string> Pccs()
            {
                return Upper(Account["pccs"]);
            }

            public List<string> Currencies()
            {
                return Upper(Account["currencies"]);
            }

            public JObject FindByLocator(string locator)
            {
                string l = (locator ?? string.Empty).Trim().ToUpperInvariant();
                if (l.Length == 0) return null;
                foreach (JObject b in Bookings)
                {
                    if (Str(b["locator"]) == l) return b;
                }
                return null;
            }

            public JObject FindById(int id)
            {
                foreach (JObject b in Bookings)
                {
                    if (IntOf(b["booking_id"], 0) == id) return b;
                }
                return null;
            }
        }
    }
}
