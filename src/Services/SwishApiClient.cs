/*
 * Calls the Swish payment, refund and QR code endpoints and turns their responses and failures
 * into results or SwishException. Payment and refund operations build a URL from the sandbox or
 * production base and a validated, upper-cased UUID. They, the QR call and the connection test all
 * go through SendAsync. SendAsync gets an HTTP client from the certificate provider on each
 * attempt, writes masked request and response text to the wire log when enabled, and retries once
 * on 429 and up to twice on key storage handshake failures. Connection failures are enriched with
 * exception-chain messages and the provider's certificate or key storage description.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Security;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SwishPayment.Services
{
    /// <summary>
    /// Client for the Swish API with mutual TLS.
    /// </summary>
    public class SwishApiClient : ISwishApiClient
    {
        /// <summary>
        /// Used as the Accept value and the default Content-Type; JsonPatchContentType is used only
        /// by the cancel PATCH.
        /// </summary>
        private const string JsonContentType = "application/json";
        private const string JsonPatchContentType = "application/json-patch+json";

        private readonly ISwishCertificateProvider _certificateProvider;
        private readonly ILogger _logger;
        private readonly ProxySettings _proxySettings;
        /// <summary>
        /// Copied once from showDebugInfo in the constructor, so changing that setting only affects
        /// a new instance; callers check it before building log strings.
        /// </summary>
        private readonly bool _logWireCommunication;
        private readonly ZENDATRALogger _wireCommunicationLogger;

        // Windows HResults that indicate a problem with the client credentials or the private key
        // - a different key storage may succeed.
        private static readonly int[] KeyStorageSensitiveHResults =
        {
            unchecked((int)0x8009030D), // SEC_E_UNKNOWN_CREDENTIALS
            unchecked((int)0x8009030E), // SEC_E_NO_CREDENTIALS
            unchecked((int)0x80090331), // SEC_E_ALGORITHM_MISMATCH
            unchecked((int)0x80090304), // SEC_E_INTERNAL_ERROR
            unchecked((int)0x80090016), // NTE_BAD_KEYSET
        };

        /// <summary>
        /// Only stores references; no certificate or HTTP client is loaded here, because the
        /// provider is asked for a client on every request.
        /// </summary>
        public SwishApiClient(ISwishCertificateProvider certificateProvider,
            ILogger logger,
            ProxySettings proxySettings,
            SwishPaymentSettings swishPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _certificateProvider = certificateProvider;
            _logger = logger;
            _proxySettings = proxySettings;
            _logWireCommunication = swishPaymentSettings.showDebugInfo;
            _wireCommunicationLogger = zendatraLogger;
        }
        /// <summary>
        /// Writes wire communication to a dedicated log file.
        /// </summary>
        private async Task LogWireCommunicationAsync(string message)
        {
            // A null wire logger silently disables output even when debug info is on.
            if (_logWireCommunication && _wireCommunicationLogger != null)
                await _wireCommunicationLogger.LogMessageAsync(message);
        }

        private static string GetApiBaseUrl(SwishPaymentSettings settings)
        {
            // A null settings object selects the sandbox, so a call without settings never
            // addresses production.
            return SwishEnvironment.GetApiBaseUrl(settings?.UseSandbox ?? true);
        }

        private static string NormalizePaymentId(string instructionUuid, string paramName)
        {
            // The id is validated as given, then trimmed and upper-cased so URLs and returned ids
            // share one form; an invalid value throws SwishException naming the parameter.
            if (!SwishUuid.IsValid(instructionUuid))
                throw new SwishException("This is not a valid Swish UUID", $"Parameter {paramName} ({instructionUuid}) is not a valid Swish UUID.");

            return instructionUuid.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Swish returns the instruction UUID of the request in the Location header. Extracts the
        /// UUID from that location (or any other identifier that Swish returns).
        /// </summary>
        private static string ExtractIdFromLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
                return null;

            // Trailing slashes are removed first, so "/v2/paymentrequests/ABC123/" and
            // "/v2/paymentrequests/ABC123" both yield "ABC123".
            var last = location.TrimEnd('/').Split('/').LastOrDefault();
            // Returns null instead of a blank segment, for example when the location is only
            // slashes and trims to an empty string.
            return !string.IsNullOrWhiteSpace(last) ? last : null;
        }

        /// <summary>
        /// Walks the exception chain and checks if any exception in the chain is an
        /// <see cref="AuthenticationException"/>. On .NET the server certificate validation
        /// errors are wrapped (for example in <see cref="HttpRequestException"/> or
        /// <see cref="IOException"/>) so the type will not always be the surfacing exception.
        /// </summary>
        private static bool ContainsAuthenticationException(Exception exception)
        {
            var current = exception;
            while (current != null)
            {
                if (current is AuthenticationException)
                    return true;

                // HttpRequestError.SecureConnectionError marks a TLS failure reported by
                // HttpClient, even when no AuthenticationException object is in the chain.
                if (current is HttpRequestException httpRequestException
                    && httpRequestException.HttpRequestError == HttpRequestError.SecureConnectionError)
                    return true;

                // Some IOExceptions carry the authentication failure only as text in their
                // message, so a case-insensitive substring match catches those.
                if (current is IOException && (current.Message ?? string.Empty).Contains("system.security.authentication.authenticationexception", StringComparison.OrdinalIgnoreCase))
                    return true;

                // A Win32Exception with this specific native error code is also treated as an
                // authentication failure.
                if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == unchecked((int)0x80090326))
                    return true;

                current = current.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Walks the exception chain and checks if any exception in the chain carries a
        /// Windows HResult that indicates a problem with the client credentials or the private key.
        /// A different key storage may succeed in those situations.
        /// </summary>
        private static bool IsKeyStorageSensitiveFailure(Exception exception)
        {
            var current = exception;
            while (current != null)
            {
                // Win32Exception exposes the Windows code in NativeErrorCode, while other
                // exceptions are compared by HResult; the first match anywhere in the chain
                // returns true.
                var hresult = current is System.ComponentModel.Win32Exception win32
                    ? win32.NativeErrorCode
                    : current.HResult;

                if (KeyStorageSensitiveHResults.Contains(hresult))
                    return true;

                current = current.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Walks the exception chain to find the deepest message, which is the most specific
        /// description from the underlying layer (for example the Windows/HTTP.sys message).
        /// </summary>
        private static string GetDeepestMessage(Exception exception)
        {
            var current = exception;
            // Follows InnerException to the end; with no inner exception, the exception's own
            // message is returned.
            while (current.InnerException != null)
                current = current.InnerException;

            return current.Message;
        }

        /// <summary>
        /// Describes the key storage in use, or the error when no certificate could be described.
        /// </summary>
        private string BuildEnvironmentHint(SwishPaymentSettings settings)
        {
            // Gives "storage — notes" when notes exist and the storage name alone otherwise; when
            // the provider reports no key storage, its Error text is returned instead.
            var info = _certificateProvider.Describe(settings);

            if (string.IsNullOrEmpty(info.KeyStorage))
                return info.Error;

            return !string.IsNullOrEmpty(info.KeyStorageNotes)
                ? $"{info.KeyStorage} — {info.KeyStorageNotes}"
                : info.KeyStorage;
        }

        /// <summary>
        /// Builds a description of the certificate found, the certificate chain (including the
        /// Swish Root certificates) and the key storage that are in use.
        /// </summary>
        private string BuildCertificateDiagnostics(SwishPaymentSettings settings)
        {
            // The first matching branch below picks one explanation, in this order: missing
            // issuer, test/production mismatch, missing intermediates with a named file, missing
            // intermediates, a loaded certificate whose chain has at most one entry, other chain
            // notes, and finally a generic message about the chain not ending at the Swish root.
            var info = _certificateProvider.Describe(settings);

            var sb = new StringBuilder("CERTIFICATE — customer certificate ");
            if (!string.IsNullOrWhiteSpace(info.ChainNotes))
                sb.Append(' ').Append(info.ChainNotes);

            if (!string.IsNullOrEmpty(info.ChainMissingIssuer))
                sb.Append($"({info.Chain.LastOrDefault()?.Name}: the issuer \"{info.ChainMissingIssuer}\" is missing from the certificate chain)."
                    + $" Export the issuer \"{info.ChainMissingIssuer}\" (or its full chain up to the root) and merge all chain"
                    + " certificates into the certificate file.");
            else if (info.EnvironmentMismatch)
                sb.Append(info.IsTestCertificate
                    ? $"is a TEST certificate - chains to the Swish Root - Test CA {info.SwishRoot}."
                    : $"is a PRODUCTION certificate - chains to the Swish Root CA {info.SwishRoot}.");
            else if (info.IntermediatesMissing && !string.IsNullOrEmpty(info.IntermediatesFile))
                sb.Append($"has no intermediate certificates in the chain, signed directly by the root ({info.IntermediatesFile} could not be loaded)."
                    + " Swish accepts this - if your organization certificate is the full chain, that is fine.");
            else if (info.IntermediatesMissing)
                sb.Append("has no intermediate certificates in the chain, signed directly by the Swish Root CA."
                    + " Swish accepts such chains, so this is fine if your organization certificate is the full chain.");
            else if (info.Loaded && info.ChainLength <= 1)
                sb.Append("has NO intermediate certificates in its chain."
                    + " If your Authority's chain contains intermediate CAs (check in the file or in Windows"
                    + " Certificate Manager), the full chain must be present, otherwise trust fails"
                    + " (wolfSSL X509_V_ERR_INVALID_CA / Unknown CA).");
            else if (!string.IsNullOrWhiteSpace(info.ChainNotes))
                sb.Append("its chain looks incomplete.");
            else
                sb.Append("its chain does not end at the Swish Root certificate (OCSP check: unknown).");

            // Lists each chain entry with its source, then adds the missing issuer and the loaded
            // Swish root when known, for example "Chain: A (in the certificate file); B (system
            // trust)."
            if (info.Chain.Count > 0)
            {
                var chainParts = info.Chain.Select(c =>
                    c.Name + " (" + (c.InFile ? "in the certificate file" : "system trust") + ")").ToList();

                if (!string.IsNullOrEmpty(info.ChainMissingIssuer))
                    chainParts.Add(info.ChainMissingIssuer + " is NOT present — export it and add it to the certificate file");

                if (!string.IsNullOrEmpty(info.SwishRoot))
                    chainParts.Add($"{info.SwishRoot} loaded for trust validation (configured path or bundled default/fallback)");

                sb.Append(" Chain: " + string.Join("; ", chainParts) + ".");
            }

            // The key storage hint ends every diagnostic, so it appears even when the chain is
            // empty.
            sb.Append(" " + BuildEnvironmentHint(settings) + ".");

            return sb.ToString();
        }

        /// <summary>
        /// Extracts the Swish error list from a JSON error body.
        /// </summary>
        private static SwishException ParseApiException(int statusCode, string responseBody)
        {
            // Errors stay empty for blank, non-JSON or unrecognised JSON bodies; the raw body is
            // still passed on, so the exception keeps the server's text.
            var errors = new List<SwishError>();

            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                try
                {
                    var token = JToken.Parse(responseBody);
                    // An array is read as a list of errors; a single object counts only if it has
                    // errorCode or errorMessage, so an unrelated object yields no errors.
                    if (token is JArray array)
                        errors.AddRange(array.ToObject<List<SwishError>>() ?? new List<SwishError>());
                    else if (token is JObject obj && (obj["errorCode"] != null || obj["errorMessage"] != null))
                        errors.Add(obj.ToObject<SwishError>());
                }
                catch
                {
                    // not JSON - keep the raw body in the exception message
                }
            }

            return new SwishException(statusCode, errors, responseBody);
        }

        /// <summary>
        /// Performs a request against the Swish API. Returns the HTTP status code, response body
        /// and Location header. Throws <see cref="SwishException"/> for non-success responses.
        /// </summary>
        private async Task<HttpCallResult> SendAsync(HttpMethod method, string url, object body, string contentType, SwishPaymentSettings settings, bool binary = false, bool allowRetryOn429 = true, int keyStorageRetries = 2)
        {
            // Serialized with the shared settings, so null properties are left out; a null body
            // sends no content and no Content-Type header.
            string json = body != null ? JsonConvert.SerializeObject(body, JsonSerializerSettings) : null;

            if (_logWireCommunication)
            {
                // Logged before sending, so a request that never gets a response still appears in
                // the wire log.
                await LogWireCommunicationAsync($"-> {method} {url} environment: {SwishEnvironment.GetName(settings?.UseSandbox ?? true)}{Environment.NewLine}{SwishTextHelper.MaskAliases(json)}");
            }

            var result = new HttpCallResult();
            RetryConditionHeaderValue retryAfterHeader = null;

            try
            {
                // GetClient is called again on every attempt, including the recursive retries
                // below after TryNextKeyStorage has been asked to advance.
                var client = _certificateProvider.GetClient(settings, _proxySettings);
                using var request = new HttpRequestMessage(method, url);
                // Binary calls ask for image/png; all other calls ask for JSON.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(binary ? "image/png" : JsonContentType));
                request.Headers.TryAddWithoutValidation("User-Agent", SwishDefaults.UserAgent);

                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? JsonContentType);
                }

                // One timeout covers both the send and the body read; a cancellation goes through
                // the generic catch below and is wrapped in SwishException.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(SwishDefaults.RequestTimeoutSeconds));

                using var response = await client.SendAsync(request, timeout.Token);

                result.StatusCode = (int)response.StatusCode;

                // Swish returns the id of the created instruction in the Location header.
                result.Location = response.Headers.Location?.ToString();

                // The request id is used only in the response log line; the PaymentRequestToken
                // value is what CreatePaymentRequestAsync returns as its token.
                if (response.Headers.TryGetValues("x-request-id", out var requestIds))
                    result.RequestId = requestIds.FirstOrDefault();

                if (response.Headers.TryGetValues("PaymentRequestToken", out var tokens))
                    result.Token = tokens.FirstOrDefault();

                // Error responses to binary calls are read as text, so ParseApiException can still
                // extract the Swish error JSON.
                if (binary && result.StatusCode < 400)
                {
                    result.BinaryBody = await response.Content.ReadAsByteArrayAsync(timeout.Token);
                }
                else
                {
                    result.Body = response.Content != null
                        ? await response.Content.ReadAsStringAsync(timeout.Token)
                        : string.Empty;
                }

                // Captured inside the try because the response is disposed at its end, while the
                // 429 handling runs afterwards.
                retryAfterHeader = response.Headers.RetryAfter;
            }
            catch (SwishException)
            {
                // A SwishException from the try block propagates unchanged instead of being
                // rewrapped as a connection failure.
                throw;
            }
            catch (Exception ex)
            {
                var keyStorageSensitive = IsKeyStorageSensitiveFailure(ex);
                // Only credential or private key handshake failures are retried, and only when the
                // provider reports another key storage. Each recursion passes one fewer retry, so
                // there are at most two extra attempts by default.
                if (keyStorageSensitive && keyStorageRetries > 0 && _certificateProvider.TryNextKeyStorage(settings))
                {
                    if (_logWireCommunication)
                    {
                        await LogWireCommunicationAsync($"Handshake rejected for {GetDeepestMessage(ex)}; retrying with next key storage: {method} {url}");
                    }

                    return await SendAsync(method, url, body, contentType, settings, binary, allowRetryOn429, keyStorageRetries - 1);
                }

                // Include the exception chain details so nothing useful (for example the inner
                // Windows/HTTP.sys authentication details) is lost for diagnostics.
                var description = "Failed to connect to Swish API: " + ex.Message;
                // With a chain of outer "A", inner "B" and innermost "C", the text becomes "Failed
                // to connect to Swish API: A (Inner: B) (Inner: C)". With two levels, the
                // innermost equals the inner message and is added once.
                if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message) && ex.InnerException.Message != ex.Message)
                    description += " (Inner: " + ex.InnerException.Message + ")";

                var deepestMessage = GetDeepestMessage(ex);
                if (!string.IsNullOrWhiteSpace(deepestMessage) && deepestMessage != ex.Message)
                {
                    if (deepestMessage != ex.InnerException?.Message)
                        description += " (Inner: " + deepestMessage + ")";
                }

                // Key storage failures get only the current storage description; otherwise
                // authentication failures get full certificate chain diagnostics, and other errors
                // get neither.
                if (keyStorageSensitive)
                {
                    description += " Current key storage: " + BuildEnvironmentHint(settings) + ".";
                }
                else if (ContainsAuthenticationException(ex))
                {
                    description += " " + BuildCertificateDiagnostics(settings);
                }

                if (_logWireCommunication)
                {
                    await LogWireCommunicationAsync($"!! {method} {url} -> {description}");
                }

                // The original exception is kept as the inner exception, so the full chain stays
                // available to whoever logs it.
                throw new SwishException(description, ex);
            }

            if (_logWireCommunication)
            {
                // Binary bodies are logged only by length, for example "<1234 bytes>"; text bodies
                // are masked like the request.
                var logBody = binary && result.BinaryBody != null
                    ? $"<{result.BinaryBody.Length} bytes>"
                    : SwishTextHelper.MaskAliases(result.Body);

                await LogWireCommunicationAsync($"<- {method} {url} {result.StatusCode} Location: {result.Location} x-request-id: {result.RequestId}{Environment.NewLine}{logBody}");
            }

            // The wait comes from the Retry-After delta, else from its date minus now, else 2
            // seconds. It is then kept between 1 and 10 seconds. For example, "Retry-After: 30"
            // waits 10 seconds, and a date already in the past waits 1 second.
            if (allowRetryOn429 && result.StatusCode == (int)HttpStatusCode.TooManyRequests)
            {
                // Back off 2 seconds on 429 - the Retry-After header is honoured when present.
                var retryAfter = retryAfterHeader?.Delta;
                retryAfter ??= retryAfterHeader?.Date.HasValue == true ? retryAfterHeader.Date.Value - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(2);
                if (retryAfter < TimeSpan.Zero)
                    retryAfter = TimeSpan.FromSeconds(1);
                if (retryAfter > TimeSpan.FromSeconds(10))
                    retryAfter = TimeSpan.FromSeconds(10);

                // Adds 0 to 499 milliseconds of random jitter to the computed wait.
                await Task.Delay(retryAfter.Value + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500)));

                // Passing allowRetryOn429 as false means a second 429 reaches the status check
                // below and throws; the remaining key storage retries carry over unchanged.
                return await SendAsync(method, url, body, contentType, settings, binary, allowRetryOn429: false, keyStorageRetries);
            }

            // Any status of 400 or more, including a repeated 429, becomes a SwishException built
            // from the body; lower statuses return the result.
            if (result.StatusCode >= 400)
                throw ParseApiException(result.StatusCode, result.Body);

            return result;
        }

        /// <summary>
        /// Shared by request serialization and response parsing: nulls are omitted and dates are
        /// written in ISO 8601 as UTC.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        private static TResult ParseJson<TResult>(string json) where TResult : class
        {
            // A blank body gives null, so each caller decides whether to throw or fetch again;
            // malformed JSON is wrapped in SwishException with the parser's message.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<TResult>(json, JsonSerializerSettings);
            }
            catch (Exception ex)
            {
                throw new SwishException($"Failed to parse the response from Swish: {ex.Message}", ex);
            }
        }

        public virtual async Task<(string id, string token)> CreatePaymentRequestAsync(string instructionUuid, SwishCreatePaymentRequest body,
            SwishPaymentSettings settings)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            // The caller chooses the instruction UUID, and the PUT to that URL creates the payment
            // request under it.
            var id = NormalizePaymentId(instructionUuid, nameof(instructionUuid));

            var response = await SendAsync(HttpMethod.Put, $"{GetApiBaseUrl(settings)}{SwishDefaults.PaymentRequestsV2}/{id}", body, JsonContentType, settings);

            // A valid UUID from the Location header replaces the client id, upper-cased to match
            // the normalized form; otherwise the normalized client id is returned.
            var serverId = ExtractIdFromLocation(response.Location);
            if (SwishUuid.IsValid(serverId))
                id = serverId.ToUpperInvariant();

            // The token is trimmed, or null when the header is missing or blank; GetQrCodeAsync
            // rejects a blank token.
            var token = string.IsNullOrWhiteSpace(response.Token) ? null : response.Token.Trim();

            return (id, token);
        }

        public virtual async Task<SwishPaymentRequest> GetPaymentRequestAsync(string id, SwishPaymentSettings settings)
        {
            // An empty response body throws, because a successful lookup must return a payment
            // request.
            var response = await SendAsync(HttpMethod.Get, $"{GetApiBaseUrl(settings)}{SwishDefaults.PaymentRequestsV1}/{NormalizePaymentId(id, nameof(id))}", null, null, settings);

            var paymentRequest = ParseJson<SwishPaymentRequest>(response.Body)
                                 ?? throw new SwishException($"Swish returned no payment request for id {id} sent.");

            // Backfills Id when the body omits it, using the same trimmed, upper-cased form as
            // NormalizePaymentId.
            if (string.IsNullOrWhiteSpace(paymentRequest.Id))
                paymentRequest.Id = id.Trim().ToUpperInvariant();

            return paymentRequest;
        }

        public virtual async Task<SwishPaymentRequest> CancelPaymentRequestAsync(string id, SwishPaymentSettings settings)
        {
            var paymentId = NormalizePaymentId(id, nameof(id));

            // A JSON Patch document is an array of operations, here a single cancel operation sent
            // with the json-patch content type.
            var body = new[] { SwishPatchOperation.Cancel() };

            // A validation error means the request can no longer be cancelled; it is caught and
            // the current state is returned, so callers must check the returned status instead of
            // expecting an exception.
            try
            {
                var response = await SendAsync(new HttpMethod("PATCH"), $"{GetApiBaseUrl(settings)}{SwishDefaults.PaymentRequestsV1}/{paymentId}", body, JsonPatchContentType, settings);

                // Empty body - fetch the payment request to return the current state.
                var refreshed = ParseJson<SwishPaymentRequest>(response.Body);

                // When the PATCH returns no body, a GET fetches the current state, so callers get
                // the request either way.
                return refreshed ?? await GetPaymentRequestAsync(paymentId, settings);
            }
            catch (SwishException ex) when (ex.IsValidation)
            {
                // The payment request can no longer be cancelled - return the current state.
                return await GetPaymentRequestAsync(paymentId, settings);
            }
        }

        public virtual async Task<string> CreateRefundAsync(string instructionUuid, SwishCreateRefundRequest body,
            SwishPaymentSettings settings)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            // Same pattern as payment creation: a client-chosen UUID in a PUT to the refunds path,
            // with a valid server UUID from Location preferred.
            var id = NormalizePaymentId(instructionUuid, nameof(instructionUuid));

            var response = await SendAsync(HttpMethod.Put, $"{GetApiBaseUrl(settings)}{SwishDefaults.RefundsV2}/{id}", body, JsonContentType, settings);

            var serverId = ExtractIdFromLocation(response.Location);
            return SwishUuid.IsValid(serverId) ? serverId.ToUpperInvariant() : id;
        }

        public virtual async Task<SwishRefund> GetRefundAsync(string id, SwishPaymentSettings settings)
        {
            // An empty response body throws, mirroring GetPaymentRequestAsync.
            var response = await SendAsync(HttpMethod.Get, $"{GetApiBaseUrl(settings)}{SwishDefaults.RefundsV1}/{NormalizePaymentId(id, nameof(id))}", null, null, settings);

            var refund = ParseJson<SwishRefund>(response.Body)
                         ?? throw new SwishException($"Swish returned no refund for id {id}.");

            // Backfills Id from the requested id in normalized form when the body omits it.
            if (string.IsNullOrWhiteSpace(refund.Id))
                refund.Id = id.Trim().ToUpperInvariant();

            return refund;
        }

        public virtual async Task<byte[]> GetQrCodeAsync(string token, string format, int size, SwishPaymentSettings settings)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new SwishException("Empty token for Swish QR code", "Swish did not return a token for the QR code");

            // Format defaults to png and is lower-cased, so "SVG " matches the svg check below.
            format = string.IsNullOrWhiteSpace(format) ? "png" : format.Trim().ToLowerInvariant();

            // Size is omitted for svg and otherwise raised to at least SwishDefaults.QrSize: a
            // smaller requested size is replaced, a larger one is kept.
            var qrRequest = new SwishQrRequest
            {
                Token = token.Trim(),
                Format = format,
                Size = format == "svg" ? null : Math.Max(size, SwishDefaults.QrSize),
                Border = 0,
                Transparent = false
            };

            // With binary set, success returns raw bytes in BinaryBody, while error responses are
            // still parsed as Swish errors.
            var response = await SendAsync(HttpMethod.Post, $"{SwishDefaults.QrApiUrl}/v1/commerce", qrRequest, JsonContentType, settings, binary: true);

            // A successful call with no bytes is still treated as a failure.
            if (response.BinaryBody == null || response.BinaryBody.Length == 0)
                throw new SwishException("Empty QR code response from Swish");

            return response.BinaryBody;
        }

        public virtual async Task<(bool success, string message)> TestConnectionAsync(SwishPaymentSettings settings)
        {
            // A null settings object reports the sandbox name, matching the URL GetApiBaseUrl
            // chooses.
            var environment = SwishEnvironment.GetName(settings?.UseSandbox ?? true);

            try
            {
                // A random UUID that does not exist -> the API answers 404, which still proves
                // that the mutual TLS handshake worked.
                await GetPaymentRequestAsync(SwishUuid.NewInstructionUuid(), settings);

                // If the random id happens to exist, the call succeeds and the same success
                // message is returned.
                return (true, $"Connection to the Swish {environment} API is working.{AppendDiagnostics(settings)}");
            }
            catch (SwishException ex) when (ex.IsNotFound)
            {
                return (true, $"Connection to the Swish {environment} API is working." + AppendDiagnostics(settings));
            }
            catch (SwishException ex) when (ex.IsRateLimited)
            {
                // Reached only when a 429 persists after SendAsync's one automatic retry; it still
                // counts as success because the TLS handshake completed.
                return (true, $"Swish {environment} API responded and the mutual TLS connection is working"
                              + " (the API is rate limited at the moment, but that does not affect a configured plugin).");
            }
            catch (SwishException ex)
            {
                // Other Swish errors, including the certificate diagnostics built in SendAsync,
                // are logged as warnings and returned with the environment name.
                await _logger.WarningAsync($"Swish {environment} API test connection failed: " + ex.Message, ex);
                return (false, ex.Message + " Environment: " + environment + ".");
            }
            catch (Exception ex)
            {
                // Any other exception is reported the same way, so a failed test reports false
                // instead of throwing.
                await _logger.WarningAsync($"Swish {environment} API test connection failed: " + ex.Message, ex);
                return (false, ex.Message + " Environment: " + environment + ".");
            }
        }

        /// <summary>
        /// Appends key storage information after a successful test connection.
        /// </summary>
        private string AppendDiagnostics(SwishPaymentSettings settings)
        {
            // Unlike BuildEnvironmentHint, only the storage name is shown, without notes or error
            // text.
            var info = _certificateProvider.Describe(settings);

            return $" Current key storage: {info.KeyStorage}.";
        }

        /// <summary>
        /// Carries one response's data out of the try block; for a given call, exactly one of Body
        /// and BinaryBody is set.
        /// </summary>
        private sealed class HttpCallResult
        {
            public int StatusCode { get; set; }

            public string Body { get; set; }

            public byte[] BinaryBody { get; set; }

            /// <summary>
            /// The raw Location header; ids are taken from it by ExtractIdFromLocation.
            /// </summary>
            public string Location { get; set; }

            public string RequestId { get; set; }

            /// <summary>
            /// The PaymentRequestToken header value, or null when the header is absent.
            /// </summary>
            public string Token { get; set; }
        }
    }
}
