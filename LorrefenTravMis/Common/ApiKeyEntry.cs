/*
 * Plain data holder for an API key together with its organisation id and name, server, and
 * saved-at text. It has no behaviour of its own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Lorrefen.TravMis.Common;

namespace Lorrefen.TravMis.Common
{
    internal class ApiKeyEntry
    {
        public string ApiKey { get; set; }
        public int OrgId { get; set; }
        public string OrgName { get; set; }
        public string Server { get; set; }
        public string SavedAt { get; set; }
    }
}
