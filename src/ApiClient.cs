/*
 * Wraps one HttpClient bound to a single HTTPS origin and turns every server call into an
 * ApiResult instead of throwing. The four public calls supply a path, an optional bearer token and
 * an optional JSON body. All of them go through CallAsync, which sends the request, maps the
 * status and server error code through Map, and reads any Retry-After. It then parses a success
 * body into the answer type. Tokens, claim codes and returned claim tokens are all handed to the
 * secret callback so they can be hidden from logs.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>The RenviTec website client for this add-on, and nothing else. Only
    /// <c>/api/device/claim</c>, <c>/ping</c>, <c>/trades</c> and <c>/disconnect</c> are
    /// ever called.</summary>
    public sealed class ApiClient : IAddonApi, IDisposable
    {
        private readonly HttpClient client;
        /// <summary>
        /// Receives each value that must stay out of logs. The constructor swaps a null callback
        /// for a no-op, so later calls need no null check.
        /// </summary>
        private readonly Action<string> protectSecret;

        public TimeSpan Timeout { get { return client.Timeout; } }

        /// <summary>
        /// Redirects and cookies are off. A 3xx answer therefore reaches Map unchanged and lands in
        /// Offline, and no cookie carries over between calls.
        /// </summary>
        public static HttpClientHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            };
        }

        public ApiClient(string baseUrl, Action<string> registerSecret)
            : this(baseUrl, CreateHandler(), registerSecret) { }

        public ApiClient(string baseUrl, HttpMessageHandler handler,
            Action<string> registerSecret)
        {
            string normalized;
            // Settings.TryBaseUrl checks and normalizes the origin. Relative paths such as
            // /api/nt/ping are resolved against it.
            if (!Settings.TryBaseUrl(baseUrl, out normalized))
                throw new ArgumentException("An HTTPS server origin is required.");
            protectSecret = registerSecret ?? new Action<string>(delegate { });
            // The true argument makes the HttpClient dispose the handler along with itself. An
            // answer larger than 64 KiB makes the read fail, and CallAsync reports that failure as
            // Offline.
            client = new HttpClient(handler, true)
            {
                BaseAddress = new Uri(normalized),
                Timeout = TimeSpan.FromSeconds(10),
                MaxResponseContentBufferSize = 64 * 1024,
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RenviTec-NT8/0.1.0");
            client.DefaultRequestHeaders.Add("X-ZK-Addon-Version", "0.1.0");
        }

        /// <summary>
        /// Turns a status and the server's error code into a kind; the code only matters paired
        /// with its listed status. For example, 429 with too_many_tries gives TooManyTries and 429
        /// with any other code gives TooMany. A 403 without not_paid falls through to Offline, as
        /// does every 3xx and 5xx.
        /// </summary>
        public static ApiKind Map(int status, string error)
        {
            if (status == 200) return ApiKind.Ok;
            if (status == 401) return ApiKind.NotConnected;
            if (status == 403 && error == "not_paid") return ApiKind.NotPaid;
            if (status == 400 && error == "code_invalid") return ApiKind.CodeInvalid;
            if (status == 409 && error == "too_many_devices") return ApiKind.TooManyDevices;
            if (status == 429) return error == "too_many_tries" ? ApiKind.TooManyTries : ApiKind.TooMany;
            if (status == 400 || status == 413 || status == 415) return ApiKind.BadRequest;
            return ApiKind.Offline;
        }

        public Task<ApiResult> ClaimAsync(string code, string deviceName, CancellationToken cancellation)
        {
            // The claim code is registered as a secret before the request goes out. The device
            // name is cut to 60 characters.
            protectSecret(code);
            return CallAsync<ClaimAnswer>(HttpMethod.Post, "/api/device/claim", null,
                Json.Write(new ClaimBody { Code = code, DeviceName = Helpers.Cut(deviceName, 60), AddonVersion = "0.1.0" }),
                cancellation);
        }

        public Task<ApiResult> PingAsync(string token, CancellationToken cancellation)
        {
            return CallAsync<PingAnswer>(HttpMethod.Get, "/api/nt/ping", token, null, cancellation);
        }

        public Task<ApiResult> SendTradesAsync(string token, System.Collections.Generic.List<TradeRecord> trades,
            CancellationToken cancellation)
        {
            return CallAsync<TradesAnswer>(HttpMethod.Post, "/api/nt/trades", token,
                Json.Write(new TradesBody { Trades = trades }), cancellation);
        }

        public Task<ApiResult> DisconnectAsync(string token, CancellationToken cancellation)
        {
            return CallAsync<DisconnectAnswer>(HttpMethod.Post, "/api/nt/disconnect", token, null, cancellation);
        }

        /// <summary>
        /// Any exception ends in the catch and returns Offline with no status, so callers never see
        /// a throw. This includes cancellation, the 10-second timeout and an oversized answer.
        /// </summary>
        private async Task<ApiResult> CallAsync<T>(HttpMethod method, string path, string token,
            string body, CancellationToken cancellation)
        {
            try
            {
                protectSecret(token);
                using (HttpRequestMessage request = new HttpRequestMessage(method, path))
                {
                    if (token != null)
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (body != null)
                        request.Content = new StringContent(body, new UTF8Encoding(false), "application/json");

                    using (HttpResponseMessage response = await client.SendAsync(request, cancellation).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ErrorAnswer error;
                        // If the body does not parse as ErrorAnswer, the code stays null and Map
                        // decides from the status alone. The code kept in the result is cut to 160
                        // characters.
                        string code = Json.TryRead(text, out error) ? error.Error : null;
                        ApiResult result = new ApiResult
                        {
                            Status = status,
                            Kind = Map(status, code),
                            Error = Helpers.Cut(code, 160),
                        };
                        // Retry-After can carry seconds or a date. A date already past gives a
                        // negative span, which ConnectionPolicy raises to zero.
                        if (response.Headers.RetryAfter != null)
                        {
                            if (response.Headers.RetryAfter.Delta.HasValue)
                                result.RetryAfter = response.Headers.RetryAfter.Delta;
                            else if (response.Headers.RetryAfter.Date.HasValue)
                                result.RetryAfter = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                        }
                        // A 200 whose body fails to parse as T is downgraded to Offline, so Body
                        // is set only for a readable answer. A claim answer's token is registered
                        // as soon as it is read.
                        if (result.Kind == ApiKind.Ok)
                        {
                            T answer;
                            if (!Json.TryRead(text, out answer))
                            {
                                result.Kind = ApiKind.Offline;
                                result.Error = "Could not read the server answer.";
                            }
                            else
                            {
                                result.Body = answer;
                                ClaimAnswer claim = answer as ClaimAnswer;
                                if (claim != null) protectSecret(claim.Token);
                            }
                        }
                        return result;
                    }
                }
            }
            catch (Exception)
            {
                return new ApiResult
                {
                    Kind = ApiKind.Offline,
                    Error = "No answer from portal.example.",
                };
            }
        }

        public void Dispose()
        {
            // Also disposes the handler, because the client was built to own it.
            client.Dispose();
        }
    }
}
