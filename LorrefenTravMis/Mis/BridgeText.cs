using System;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.Mis
{
    /// <summary>
    /// Pure string and shape helpers for the MIS bridge.
    /// </summary>
    public static class BridgeText
    {
        private const string ApiSuffix = "/api/v1";

        /// <summary>Strips trailing slashes and a trailing /api/v1, which leaves the origin.</summary>
        public static string Origin(string apiUrl)
        {
            string u = (apiUrl ?? string.Empty).TrimEnd('/');
            if (u.EndsWith(ApiSuffix, StringComparison.OrdinalIgnoreCase))
            {
                u = u.Substring(0, u.Length - ApiSuffix.Length);
            }
            return u.TrimEnd('/');
        }

        /// <summary>
        /// Whether the open PNR's locator is the requested one. The comparison ignores case and the
        /// surrounding spaces. A blank value on either side never counts as a match.
        /// </summary>
        public static bool SameLocator(string open, string requested)
        {
            return !string.IsNullOrWhiteSpace(open)
                && !string.IsNullOrWhiteSpace(requested)
                && string.Equals(open.Trim(), requested.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every chunk is refused with the same message, before the PNR is touched.
        /// </summary>
        public static string RefuseAll(int chunkCount, string message)
        {
            JArray results = new JArray();
            for (int i = 0; i < chunkCount; i++)
            {
                results.Add(new JObject { { "index", i }, { "ok", false }, { "response", message } });
            }
            return new JObject { { "results", results }, { "di_lines", new JArray() } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
