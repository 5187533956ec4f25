using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lorrefen.TravMis.Mis;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// Org API keys remembered per normalised PCC ("*" when no PCC is known), in a
    /// per-user file under LorrefenAgency protected for the current user. Only the
    /// entries of the api_url the store was made with are seen. The file is read on
    /// every lookup, so a change made by another process is not missed.
    /// </summary>
    internal sealed class ApiKeyStore
    {
        private static readonly object fileLock = new object();
        private readonly string server;

        public ApiKeyStore(string apiUrl)
        {
            server = BridgeText.Origin(apiUrl).ToLowerInvariant();
        }

        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "LorrefenAgency", "apikeys.dat");
            }
        }

        public static string Normalize(string pcc)
        {
            return (pcc ?? string.Empty).Trim().ToUpperInvariant();
        }

        public bool HasAnyKey { get { return Entries().Values.Any(e => !string.IsNullOrEmpty(e.ApiKey)); } }

        public ApiKeyEntry Get(string pcc)
        {
            var p = Normalize(pcc);
            ApiKeyEntry entry;
            return p.Length > 0 && Entries().TryGetValue(p, out entry) ? entry : null;
        }

        public void Set(string pcc, string apiKey, int orgId, string orgName)
        {
            if (string.IsNullOrEmpty(apiKey)) return;
            var p = Normalize(pcc);
            Change(entries => entries[p.Length == 0 ? "*" : p] = new ApiKeyEntry
            {
                ApiKey = apiKey,
                OrgId = orgId,
                OrgName = orgName,
                Server = server,
                SavedAt = DateTime.UtcNow.ToString("o")
            });
        }

        public void Remove(string pcc)
        {
            var p = Normalize(pcc);
            Change(entries => entries.Remove(p));
        }

        public void RemoveKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey)) return;
            Change(entries =>
            {
                foreach (var p in entries.Where(kv => string.Equals(kv.Value.ApiKey, apiKey, StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
                {
                    entries.Remove(p);
                }
            });
        }

        public void Clear()
        {
            Change(entries => entries.Clear());
        }

        /// <summary>Distinct stored keys of this server, newest first, as a finished list.</summary>
        public IEnumerable<string> CandidateKeys()
        {
            return Entries().Values
                .Where(e => !string.IsNullOrEmpty(e.ApiKey))
                .OrderByDescending(e => e.SavedAt, StringComparer.Ordinal)
                .Select(e => e.ApiKey)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private Dictionary<string, ApiKeyEntry> Entries()
        {
            lock (fileLock)
            {
                return ToEntries(ReadFile()[server] as JObject);
            }
        }

        private void Change(Action<Dictionary<string, ApiKeyEntry>> change)
        {
            lock (fileLock)
            {
                var root = ReadFile();
                var entries = ToEntries(root[server] as JObject);
                change(entries);
                root[server] = JObject.FromObject(entries);
                WriteFile(root);
            }
        }

        private static Dictionary<string, ApiKeyEntry> ToEntries(JObject scoped)
        {
            var entries = new Dictionary<string, ApiKeyEntry>(StringComparer.OrdinalIgnoreCase);
            if (scoped == null) return entries;
            foreach (var prop in scoped.Properties())
            {
                var entry = prop.Value.Type == JTokenType.Object ? prop.Value.ToObject<ApiKeyEntry>() : null;
                if (entry != null) entries[prop.Name] = entry;
            }
            return entries;
        }

        /// <summary>The whole file, one object per server; a missing or unreadable file reads as empty.</summary>
        private static JObject ReadFile()
        {
            try
            {
                if (!File.Exists(FilePath)) return new JObject();
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                return JObject.Parse(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("ApiKeyStore.Read", ex.Message);
                return new JObject();
            }
        }

        private static void WriteFile(JObject root)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(root.ToString()), null, DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
