// Stand-in for the Lorrefen API server (not available here): the queue sweep and LD reconcile
// endpoints (queue-config, queue-events, sweep-status, ld-snapshot, ld-attribution), answered
// from each PCC's queue config in the accounts and from what earlier posts left behind.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Stubs.LorrefenApi
{
    /// <summary>
    /// Queue sweep and LD reconcile state: the sweep lease per PCC, the locators last seen on each
    /// queue, the LD locators last found missing from the GDS, and the creators posted for locators.
    /// </summary>
    public partial class ApiServer
    {
        private readonly Dictionary<string, Lease> leases = new Dictionary<string, Lease>();
        private readonly Dictionary<string, HashSet<string>> queueState = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, string> lastSweepAt = new Dictionary<string, string>();
        private readonly Dictionary<string, HashSet<string>> ldMissing = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, JObject> attributions = new Dictionary<string, JObject>();

        private static JObject PccConfig(Org org, string pcc)
        {
            JObject all = org.Account["queue_config"] as JObject;
            JObject cfg = all != null ? all[pcc] as JObject : null;
            return cfg ?? new JObject();
        }

        private static string PccKey(Org org, string pcc)
        {
            return org.Id.ToString(CultureInfo.InvariantCulture) + "|" + pcc;
        }

        /// <summary>
        /// GET queue-config: the PCC's sweep settings, its active queues, the LD window and scratch
        /// queue, and the sweep lease. One workstation holds the lease at a time; it is granted to
        /// the holder again, or to anyone once it is free or expired.
        /// </summary>
        private Reply QueueConfig(Org org, NameValueCollection query)
        {
            string pcc = (query["pcc"] ?? string.Empty).Trim().ToUpperInvariant();
            if (!org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);
            string workstation = (query["workstation"] ?? string.Empty).Trim();
            JObject cfg = PccConfig(org, pcc);

            bool enabled = Bool(cfg["sweep_enabled"], true);
            int interval = IntOf(cfg["sweep_interval_minutes"], 15);
            int leaseMinutes = IntOf(cfg["lease_minutes"], 30);

            JObject data = new JObject();
            data["sweep_enabled"] = enabled;
            data["sweep_mode"] = Str(cfg["sweep_mode"]).Length > 0 ? Str(cfg["sweep_mode"]).ToUpperInvariant() : "AUTO";
            data["sweep_interval_minutes"] = interval;

            DateTime now = DateTime.UtcNow;
            string key = PccKey(org, pcc);
            Lease lease;
            leases.TryGetValue(key, out lease);
            if (!enabled)
            {
                data["lease_granted"] = false;
                data["lease_refused_reason"] = "sweep disabled for PCC " + pcc;
            }
            else if (lease == null || lease.Expires <= now
                || string.Equals(lease.Workstation, workstation, StringComparison.OrdinalIgnoreCase))
            {
                leases[key] = new Lease { Workstation = workstation, Expires = now.AddMinutes(leaseMinutes) };
                data["lease_granted"] = true;
            }
            else
            {
                data["lease_granted"] = false;
                data["lease_refused_reason"] = "workstation " + lease.Workstation + " holds the sweep lease until "
                    + lease.Expires.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";
            }

            JArray queues = new JArray();
            int active = 0, baselined = 0;
            JArray configured = cfg["queues"] as JArray;
            if (configured != null)
            {
                foreach (JToken q in configured)
                {
                    int number = IntOf(q["queue_number"], -1);
                    if (number < 0) continue;
                    bool isActive = Bool(q["is_active"], true);
                    JObject qo = new JObject();
                    qo["queue_number"] = number;
                    qo["is_active"] = isActive;
                    queues.Add(qo);
                    if (!isActive) continue;
                    active++;
                    if (queueState.ContainsKey(key + "|" + number.ToString(CultureInfo.InvariantCulture))) baselined++;
                }
            }
            data["baseline_done"] = active > 0 && baselined == active;
            data["queues"] = queues;
            data["ld_window_start"] = Str(cfg["ld_window_start"]);
            data["ld_window_end"] = Str(cfg["ld_window_end"]);
            int scratch = IntOf(cfg["scratch_queue"], 0);
            if (scratch > 0) data["scratch_queue"] = scratch;
            return Ok(data);
        }

        /// <summary>
        /// POST queue-events: each posted queue is compared with the locators the server last held
        /// for it. A queue seen for the first time (complete) is a baseline; a locator new since the
        /// last post is opened; a locator gone from a complete queue is cleared. An incomplete queue
        /// never clears or baselines. known/unknown list the posted locators the org does / does not
        /// hold a booking for.
        /// </summary>
        private Reply QueueEvents(Org org, JObject body)
        {
            string pcc = Str(body["pcc"]).ToUpperInvariant();
            if (!org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);
            JArray queues = body["queues"] as JArray;
            if (queues == null) return Fail(400, "VALIDATION_ERROR", "queues must be an array.");

            string key = PccKey(org, pcc);
            int opened = 0, cleared = 0, baselined = 0, compared = 0;
            List<string> posted = new List<string>();
            foreach (JToken q in queues)
            {
                int number = IntOf(q["queue_number"], -1);
                if (number < 0) return Fail(400, "VALIDATION_ERROR", "every queue needs a queue_number.");
                bool complete = Bool(q["complete"], false);
                HashSet<string> current = new HashSet<string>();
                JArray items = q["items"] as JArray;
                if (items != null)
                {
                    foreach (JToken item in items)
                    {
                        string locator = Str(item["record_locator"]).ToUpperInvariant();
                        if (locator.Length == 0) continue;
                        current.Add(locator);
                        if (!posted.Contains(locator)) posted.Add(locator);
                    }
                }

                string queueKey = key + "|" + number.ToString(CultureInfo.InvariantCulture);
                HashSet<string> prior;
                if (!queueState.TryGetValue(queueKey, out prior))
                {
                    if (complete)
                    {
                        queueState[queueKey] = current;
                        baselined++;
                    }
                    continue;
                }
                compared++;
                foreach (string locator in current)
                {
                    if (!prior.Contains(locator)) opened++;
                }
                if (complete)
                {
                    foreach (string locator in prior)
                    {
                        if (!current.Contains(locator)) cleared++;
                    }
                    queueState[queueKey] = current;
                }
                else
                {
                    prior.UnionWith(current);
                }
            }

            JArray known = new JArray(), unknown = new JArray();
            foreach (string locator in posted)
            {
                if (org.FindByLocator(locator) != null) known.Add(locator); else unknown.Add(locator);
            }
            string startedAt = Str(body["sweep_started_at"]);
            lastSweepAt[key] = startedAt.Length > 0
                ? startedAt
                : DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            JObject data = new JObject();
            data["baseline"] = baselined > 0 && compared == 0;
            data["opened"] = opened;
            data["bumped"] = 0;
            data["cleared"] = cleared;
            data["queues_baselined"] = baselined;
            data["activities_emitted"] = opened + cleared;
            data["known"] = known;
            data["unknown"] = unknown;
            return Ok(data);
        }

        /// <summary>GET sweep-status: the org's sale currencies and, per PCC, the last sweep and lease holder.</summary>
        private Reply SweepStatus(Org org)
        {
            JArray pccs = new JArray();
            foreach (string pcc in org.Pccs())
            {
                string key = PccKey(org, pcc);
                JObject p = new JObject();
                p["pcc"] = pcc;
                string at;
                p["last_sweep_at"] = lastSweepAt.TryGetValue(key, out at) ? (JToken)at : JValue.CreateNull();
                Lease lease;
                bool held = leases.TryGetValue(key, out lease) && lease.Expires > DateTime.UtcNow;
                p["lease_workstation"] = held ? (JToken)lease.Workstation : JValue.CreateNull();
                pccs.Add(p);
            }
            JObject data = new JObject();
            data["currencies"] = new JArray(org.Currencies().ToArray());
            data["pccs"] = pccs;
            return Ok(data);
        }

        /// <summary>
        /// POST ld-snapshot: the GDS's locators for the PCC's creation window against the org's
        /// bookings. gds_only = posted but not held; dead_in_lorrefen = posted but held as cancelled;
        /// missing_from_gds = held active, created in the window, not posted (complete snapshots
        /// only); resolved = locators missing last time that are posted now.
        /// </summary>
        private Reply LdSnapshot(Org org, JObject body)
        {
            string pcc = Str(body["pcc"]).ToUpperInvariant();
            if (!org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);
            DateTime start, end;
            if (!DateTime.TryParse(Str(body["window_start"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || !DateTime.TryParse(Str(body["window_end"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
            {
                return Fail(400, "VALIDATION_ERROR", "window_start and window_end must be dates.");
            }
            bool complete = Bool(body["complete"], false);

            List<string> snapshot = new List<string>();
            JArray locators = body["locators"] as JArray;
            if (locators != null)
            {
                foreach (JToken row in locators)
                {
                    string locator = (row.Type == JTokenType.Object ? Str(row["locator"]) : Str(row)).ToUpperInvariant();
                    if (locator.Length > 0 && !snapshot.Contains(locator)) snapshot.Add(locator);
                }
            }

            int dead = 0;
            List<string> gdsOnly = new List<string>();
            foreach (string locator in snapshot)
            {
                JObject held = org.FindByLocator(locator);
                if (held == null) gdsOnly.Add(locator);
                else if (IsCancelled(held)) dead++;
            }

            HashSet<string> missing = new HashSet<string>();
            if (complete)
            {
                foreach (JObject b in org.Bookings)
                {
                    if (Str(b["pcc"]) != pcc || IsCancelled(b)) continue;
                    DateTime created;
                    if (!DateTime.TryParse(Str(b["created"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out created)) continue;
                    if (created.Date < start.Date || created.Date > end.Date) continue;
                    string locator = Str(b["locator"]);
                    if (locator.Length > 0 && !snapshot.Contains(locator)) missing.Add(locator);
                }
            }

            string key = PccKey(org, pcc);
            int resolved = 0;
            HashSet<string> before;
            if (ldMissing.TryGetValue(key, out before))
            {
                foreach (string locator in snapshot)
                {
                    if (before.Contains(locator)) resolved++;
                }
                before.ExceptWith(snapshot);
            }
            if (complete) ldMissing[key] = missing;

            JArray attribute = new JArray();
            foreach (string locator in gdsOnly)
            {
                if (!attributions.ContainsKey(org.Id.ToString(CultureInfo.InvariantCulture) + "|" + locator)) attribute.Add(locator);
            }

            JObject data = new JObject();
            data["gds_only"] = gdsOnly.Count;
            data["dead_in_lorrefen"] = dead;
            data["missing_from_gds"] = missing.Count;
            data["resolved"] = resolved;
            data["attribute_locators"] = attribute;
            return Ok(data);
        }

        /// <summary>POST ld-attribution: keep the creator initials posted for each locator.</summary>
        private Reply LdAttribution(Org org, JObject body)
        {
            string pcc = Str(body["pcc"]).ToUpperInvariant();
            if (!org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);
            JArray creators = body["creators"] as JArray;
            if (creators == null) return Fail(400, "VALIDATION_ERROR", "creators must be an array.");

            int attributed = 0;
            foreach (JToken c in creators)
            {
                string locator = Str(c["record_locator"]).ToUpperInvariant();
                string initials = Str(c["initials"]).ToUpperInvariant();
                if (locator.Length == 0 || initials.Length == 0) continue;
                JObject stored = new JObject();
                stored["record_locator"] = locator;
                stored["initials"] = initials;
                stored["owning_pcc"] = Str(c["owning_pcc"]).ToUpperInvariant();
                stored["pcc"] = pcc;
                attributions[org.Id.ToString(CultureInfo.InvariantCulture) + "|" + locator] = stored;
                attributed++;
            }
            JObject data = new JObject();
            data["attributed"] = attributed;
            return Ok(data);
        }

        private static bool IsCancelled(JObject booking)
        {
            string status = Str(booking["status"]).ToLowerInvariant();
            return status == "cancelled" || status == "canceled";
        }

        /// <summary>The sweep lease of one PCC: who holds it and until when (UTC).</summary>
        private class Lease
        {
            public string Workstation;
            public DateTime Expires;
        }
    }
}
