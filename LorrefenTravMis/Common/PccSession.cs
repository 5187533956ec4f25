using System;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// One PCC's credentials for the process lifetime: the org API key, the JWT the
    /// login gave and its expiry, the login's SPA addresses and org, and the HTTP
    /// client that carries the key.
    /// </summary>
    internal class PccSession
    {
        public string Pcc { get; set; }
        public string ApiKey { get; set; }
        public string Token { get; set; }
        public DateTime TokenExpiry { get; set; }
        public ApiHttpClient HttpClient { get; set; }
        public string SpaUrl { get; set; }
        public string SmsSpaUrl { get; set; }
        public string AdminSpaUrl { get; set; }
        public string MisSpaUrl { get; set; }
        public PluginPermissions Permissions { get; set; }
        public int OrgId { get; set; }
        public string OrgName { get; set; }
        public int EntityId { get; set; }

        /// <summary>A JWT is held and has not expired.</summary>
        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(Token) && DateTime.UtcNow < TokenExpiry; } }

        /// <summary>Drops the JWT and the client that carried the old key and bearer token.</summary>
        public void ResetToken()
        {
            Token = null;
            TokenExpiry = DateTime.MinValue;
            HttpClient = null;
        }
    }
}
