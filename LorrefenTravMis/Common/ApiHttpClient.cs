/*
 * Sends requests to one base URL and turns every failure inside a request into a JObject envelope.
 * Post, Get and PostMultipart block on private async methods. Each of those builds a fresh
 * HttpClient, applies headers through SetHeaders, sends the request, and then either parses the
 * body or returns a success=false envelope. The API key and bearer token are fields that are read
 * again on every request, so setting them before a call is enough.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lorrefen.TravMis.Common;

namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// HTTP client for the smartpoint plugin. Sends an optional X-API-Key and
    /// bearer token, and narrows all errors to a JObject envelope so callers
    /// get a uniform shape on every failure mode.
    /// A 30s timeout is applied to every request — .NET's implicit default of
    /// 100s is too long for a UI that needs to tell the agent something went
    /// wrong.
    /// </summary>
    internal class ApiHttpClient
    {
        /// <summary>
        /// SetHeaders applies this to each new client. When it elapses, the request is cancelled
        /// and the generic catch reports it as success=false with no status field.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        private readonly string baseUrl;
        private string apiKey;
        private string bearerToken;

        public ApiHttpClient(string baseUrl)
        {
            // Paths are appended as-is, so the trailing slash is trimmed: a base of host/api/ plus
            // the path /reports gives host/api/reports. A null base URL throws here.
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        public void SetApiKey(string key)
        {
            apiKey = key;
        }

        public void SetBearerToken(string token)
        {
            bearerToken = token;
        }

        public JObject Post(string path, JObject body)
        {
            // Blocks until the request finishes. Because the async method awaits with
            // ConfigureAwait(false), it can complete without the caller's synchronization context,
            // which avoids a deadlock when called from the UI thread.
            return PostAsync(path, body).GetAwaiter().GetResult();
        }

        public JObject Get(string path)
        {
            return GetAsync(path).GetAwaiter().GetResult();
        }

        public JObject PostMultipart(string path, byte[] fileBytes, string filename, JObject metadata)
        {
            return PostMultipartAsync(path, fileBytes, filename, metadata).GetAwaiter().GetResult();
        }

        private async Task<JObject> PostMultipartAsync(string path, byte[] fileBytes, string filename, JObject metadata)
        {
            // A new client is created and disposed per call, so values added to
            // DefaultRequestHeaders, such as X-API-Key, never pile up across requests.
            using (var client = new HttpClient())
            {
                try
                {
                    SetHeaders(client);

                    using (var form = new MultipartFormDataContent())
                    {
                        // Null inputs are replaced rather than rejected: null bytes become an
                        // empty part, a null filename becomes report.zip, and null metadata is
                        // sent as {}.
                        var fileContent = new ByteArrayContent(fileBytes ?? new byte[0]);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                        form.Add(fileContent, "report", filename ?? "report.zip");

                        var metadataContent = new StringContent(
                            metadata != null ? metadata.ToString() : "{}",
                            Encoding.UTF8,
                            "application/json"
                        );
                        form.Add(metadataContent, "metadata");

                        var response = await client.PostAsync(baseUrl + path, form).ConfigureAwait(false);
                        var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // Unlike the other methods, this stores the raw response text as the error
                        // and does not try to parse it.
                        if (!response.IsSuccessStatusCode)
                        {
                            return new JObject
                            {
                                ["success"] = false,
                                ["status"] = (int)response.StatusCode,
                                ["error"] = responseJson,
                            };
                        }

                        // A success body that is not a JSON object (empty, an array, plain text)
                        // throws here and comes back from the catch as success=false with no
                        // status.
                        return JObject.Parse(responseJson);
                    }
                }
                catch (Exception ex)
                {
                    // Transport errors, timeouts and parse failures all end here. The missing
                    // status field is what tells them apart from HTTP error responses.
                    return new JObject { ["success"] = false, ["error"] = ex.Message };
                }
            }
        }

        private async Task<JObject> PostAsync(string path, JObject body)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    SetHeaders(client);

                    // A null body throws on ToString inside the try, so it comes back as an
                    // envelope.
                    var content = new StringContent(
                        body.ToString(),
                        Encoding.UTF8,
                        "application/json"
                    );

                    var response = await client.PostAsync(baseUrl + path, content).ConfigureAwait(false);
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var failure = new JObject { ["success"] = false, ["status"] = (int)response.StatusCode };
                        try
                        {
                            var errBody = JObject.Parse(responseJson);
                            // For a JSON error object, only its error property is kept:
                            // {"error":"bad key"} gives error = bad key. If the object has no
                            // error property, the whole raw text is kept.
                            failure["error"] = errBody["error"] ?? responseJson;
                        }
                        catch
                        {
                            // Error bodies that are not a JSON object, such as an HTML page or an
                            // array, are stored verbatim.
                            failure["error"] = responseJson;
                        }
                        return failure;
                    }

                    return JObject.Parse(responseJson);
                }
                catch (Exception ex)
                {
                    return new JObject { ["success"] = false, ["error"] = ex.Message };
                }
            }
        }

        private async Task<JObject> GetAsync(string path)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    SetHeaders(client);

                    var response = await client.GetAsync(baseUrl + path).ConfigureAwait(false);
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var failure = new JObject { ["success"] = false, ["status"] = (int)response.StatusCode };
                        try
                        {
                            var errBody = JObject.Parse(responseJson);
                            failure["error"] = errBody["error"] ?? responseJson;
                        }
                        catch
                        {
                            failure["error"] = responseJson;
                        }
                        return failure;
                    }

                    return JObject.Parse(responseJson);
                }
                catch (Exception ex)
                {
                    return new JObject { ["success"] = false, ["error"] = ex.Message };
                }
            }
        }

        private void SetHeaders(HttpClient client)
        {
            client.Timeout = RequestTimeout;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );

            // Null and empty both count as unset, so passing either to a setter drops that header
            // from later requests.
            if (!string.IsNullOrEmpty(bearerToken))
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            if (!string.IsNullOrEmpty(apiKey))
            {
                client.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            }
        }
    }
}
