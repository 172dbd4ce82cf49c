/*
 * Talks to the licence and payment backend for this add-in and keeps the device ID that the
 * backend keys licences on. GetDeviceId hashes the machine GUID, or the BIOS serial and processor
 * ID, with SHA-256 and caches the result in a per-user registry value. Callers pass that ID to the
 * request, upload, redeem and checkout methods, which write the downloaded licence to one shared
 * file path. Each backend call builds its own HttpClient through CreateApiClient, so the API key
 * header is attached every time. Error statuses go through DescribeIfAuthFailure, then
 * ExtractServerMessage, then a raw status message. The payment flow runs in order:
 * CreateCheckoutAsync yields a session ID, PollForPaymentTokenAsync turns it into a token, and
 * RedeemTokenAsync redeems a token and rewrites the licence.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace obdanor.addin.Services
{
    /// <summary>
    /// Stateless static service: the only persisted state is the registry device ID and the licence
    /// file, and every async public method catches its own exceptions and returns a success flag
    /// with an error string instead of throwing.
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Trial length used only by RequestLicenseAsync, which sends the current UTC time plus 30
        /// days as the requested expiry.
        /// </summary>
        private const double number_of_trial_days = 30.0;
        // License and payment calls share the same base URL so the app and the
        // website always hit the same backend.
        public static readonly string EnvironmentName = "Production";

        /// <summary>
        /// Sent as the X-Api-Key header value; CreateApiClient and DescribeIfAuthFailure both treat
        /// a null, empty or whitespace-only value as no key at all.
        /// </summary>
        private static readonly string ApiKey = "YOUR_API_KEY";
        public const string ApiBaseUrl = "https://license.vendor.example";

        /// <summary>
        /// The same licence URL serves two calls: a POST that activates a device and a GET on
        /// LicenseApiUrl/{deviceId} that downloads its licence file.
        /// </summary>
        public static readonly string LicenseApiUrl  = ApiBaseUrl + "/api/license";
        public static readonly string LogsApiUrl    = ApiBaseUrl + "/api/logs";
        public static readonly string TokenRedeemApiUrl = ApiBaseUrl + "/api/Token/redeem";
        public static readonly string PaymentCheckoutUrl = ApiBaseUrl + "/api/Payment/checkout";
        public static readonly string PaymentTokenUrl = ApiBaseUrl + "/api/Payment/token";

        private const string ApiKeyHeader = "X-Api-Key";
        /// <summary>
        /// Per-user key under HKEY_CURRENT_USER where SaveStoredDeviceId writes the last computed
        /// ID and ReadStoredDeviceId reads it back.
        /// </summary>
        private const string DeviceIdSubKey = @"Software\evrinor\gardeto";
        private const string DeviceIdValueName = "DeviceId";

        /// <summary>
        /// Creates the HttpClient used for every call that reaches the licence/payment
        /// backend, and stamps it with this build's API key. A build without an API key
        /// sends no header at all, so the backend rejects it; the missing key is logged
        /// on every call.
        /// </summary>
        private static HttpClient CreateApiClient(int timeoutSeconds)
        {
            // Callers pick the timeout: 30 seconds for licence, redeem and checkout calls, 60 for
            // log uploads, and 20 for each single poll request.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                NativeLogger.Error("No API key is configured (build without /p:OBDANOR_API_KEY). Licence and payment calls will be rejected as unauthorised.");
            }
            else
            {
                // Default headers go on every request the client sends, so the follow-up licence
                // download made with the same client carries the key too.
                client.DefaultRequestHeaders.Add(ApiKeyHeader, ApiKey);
            }
            return client;
        }

        /// Turns a 401/403 from the backend into a readable message instead of a bare
        /// status code - most often a rotated or revoked key.
        private static string DescribeIfAuthFailure(HttpStatusCode status)
        {
            // Returning null for any other status lets callers chain it with ?? so their own
            // fallback messages are used instead.
            if (status != HttpStatusCode.Unauthorized && status != HttpStatusCode.Forbidden)
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(ApiKey)
                ? "This build has no API key configured, so the licence service rejected the request. Please contact support with the add-in version from the ribbon."
                : "The licence service rejected this build's API key. It may have been rotated or revoked. Please contact support with the add-in version from the ribbon.";
        }

        /// <summary>
        /// Returns a stable device ID: a hash of the computer's machine GUID (or BIOS/CPU
        /// ids) if available, stored in HKCU; otherwise the previously stored ID.
        /// </summary>
        public static string GetDeviceId()
        {
            // The ID is recomputed on every call and the stored copy is rewritten whenever
            // computation gives a value; the stored copy is read only when computation returns
            // empty or throws.
            try
            {
                // 1. Try to compute hardware GUID (best effort)
                string computedId = ComputeDeviceId();

                // 2. If we have a valid computedId, save it to Registry and return it
                if (!string.IsNullOrWhiteSpace(computedId))
                {
                    SaveStoredDeviceId(computedId);
                    return computedId;
                }

                // 3. If computation failed, try to read an existing ID from Registry
                return ReadStoredDeviceId();
            }
            catch (Exception ex)
            {
                // Fallback: If something fails, try registry one last time
                NativeLogger.Error($"{nameof(LicenseService)}: {ex}");
                return ReadStoredDeviceId();
            }
        }

        /// <summary>
        /// Produces an uppercase hex SHA-256 of a hardware identifier, or an empty string when the
        /// chosen input is blank.
        /// </summary>
        private static string ComputeDeviceId()
        {
            // Try machine GUID from registry
            string machineGuid = ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            // The machine GUID wins when present; otherwise the BIOS serial and processor ID are
            // joined with a pipe, e.g. "ABC" and "XYZ" give "ABC|XYZ".
            string input = !string.IsNullOrWhiteSpace(machineGuid)
                ? machineGuid
                : string.Join("|", ReadWmi("Win32_BIOS", "SerialNumber"), ReadWmi("Win32_Processor", "ProcessorId"));

            if (string.IsNullOrWhiteSpace(input)) return "";

            // SHA-256 gives 32 bytes, which BytesToHex turns into 64 hex characters, so the same
            // input always maps to the same ID.
            using (SHA256 sha = SHA256.Create())
                return BytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        private static string ReadStoredDeviceId()
        {
            try
            {
                // A missing key, a missing value or a non-string value all come back as an empty
                // string rather than null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DeviceIdSubKey))
                    return key?.GetValue(DeviceIdValueName) as string ?? "";
            }
            catch { return ""; }
        }

        private static void SaveStoredDeviceId(string id)
        {
            try
            {
                // CreateSubKey opens the key or creates it; write errors are swallowed so a
                // registry failure never stops GetDeviceId from returning the computed ID.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DeviceIdSubKey))
                    key?.SetValue(DeviceIdValueName, id, RegistryValueKind.String);
            }
            catch { }
        }

        private static string BytesToHex(byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits via "X2", e.g. 0x0A becomes "0A", so the
            // capacity is exactly twice the byte count.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static string ReadRegistry(string keyPath, string valueName)
        {
            try
            {
                // Splits at the first backslash:
                // "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography" gives hive
                // "HKEY_LOCAL_MACHINE" and subkey "SOFTWARE\Microsoft\Cryptography". A path
                // without a backslash makes Substring throw, which the catch turns into "".
                int sep = keyPath.IndexOf('\\');
                string hive = keyPath.Substring(0, sep);
                string subKey = keyPath.Substring(sep + 1);
                // Any hive name other than HKEY_LOCAL_MACHINE is read from HKEY_CURRENT_USER.
                RegistryHive rh = hive == "HKEY_LOCAL_MACHINE" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                // The 64-bit registry view is requested explicitly, so a 32-bit process reads the
                // native key instead of its redirected WOW6432Node copy.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(rh, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        var val = key.GetValue(valueName);
                        if (val != null) return val.ToString();
                    }
                }
                return "";
            }
            catch { return ""; }
        }

        private static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                // Returns the first instance whose property is non-null. No instances, all-null
                // values or a WMI failure give "".
                using (var s = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                foreach (ManagementObject obj in s.Get())
                    if (obj[property] != null) return obj[property].ToString();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// POSTs the device ID + a 30-day trial expiry to the license API, then downloads
        /// and saves the resulting license file.
        /// Returns (success, errorMessage).
        /// </summary>
        public static async Task<(bool success, string error)> RequestLicenseAsync(string deviceId)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so setting it here affects
                // every connection the host process opens afterwards, not only this call.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // The expiry is formatted with "o", an ISO 8601 round-trip string that ends in Z
                // because the time comes from DateTime.UtcNow; the licence type is always sent as
                // PRO.
                var payload = new
                {
                    deviceId = deviceId,
                    expiryDate = DateTime.UtcNow.AddDays(number_of_trial_days).ToString("o"),
                    deviceLicenseType = "PRO"
                };

                string body = JsonConvert.SerializeObject(payload);

                using (var httpClient = CreateApiClient(30))
                {
                    var content  = new StringContent(body, Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync(LicenseApiUrl, content);
                    // The body is read before the status check so it can be logged and quoted in
                    // the error message whatever the outcome.
                    string result = await response.Content.ReadAsStringAsync();

                    NativeLogger.Info($"[LicenseService] POST {LicenseApiUrl} → {(int)response.StatusCode}");
                    NativeLogger.Info($"[LicenseService] Response body: {result}");

                    if (!response.IsSuccessStatusCode)
                        return (false, DescribeIfAuthFailure(response.StatusCode) ?? $"Server returned {(int)response.StatusCode}: {result}");

                    // Download the license file from the API using the dedicated download endpoint
                    string downloadUrl = $"{LicenseApiUrl}/{deviceId}";
                    // The download is a second request on the same client after activation
                    // succeeds; if it fails, the device may already be activated on the server
                    // without a local licence file.
                    var    licResponse = await httpClient.GetAsync(downloadUrl);
                    string licContent  = await licResponse.Content.ReadAsStringAsync();

                    NativeLogger.Info($"[LicenseService] GET {downloadUrl} → {(int)licResponse.StatusCode}");
                    NativeLogger.Info($"[LicenseService] License body: {licContent}");

                    if (!licResponse.IsSuccessStatusCode)
                        return (false, DescribeIfAuthFailure(licResponse.StatusCode) ?? $"License activated but download failed ({(int)licResponse.StatusCode}): {licContent}");

                    // An empty success body is still a failure, so a blank file is never written
                    // over the licence.
                    if (string.IsNullOrWhiteSpace(licContent))
                        return (false, "License activated but server returned empty license content.");

                    // Save the license file to AppData\Local\AlviVel\ObdaNor\license.lic
                    string appDataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AlviVel",
                        "ObdaNor");
                    // CreateDirectory does nothing if the folder exists. WriteAllText replaces any
                    // existing file, and RedeemTokenAsync writes the same path, so the two must
                    // stay in step.
                    Directory.CreateDirectory(appDataDir);
                    string licPath = Path.Combine(appDataDir, "license.lic");
                    File.WriteAllText(licPath, licContent, Encoding.UTF8);
                    NativeLogger.Info($"[LicenseService] License saved to {licPath}");

                    return (true, null);
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] RequestLicenseAsync failed: {ex}");
                // Only the message goes back to the caller; the full exception with its stack
                // trace goes to the log.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// POSTs the plain-text log file to the logs API.
        /// Returns (success, errorMessage).
        /// </summary>
        public static async Task<(bool success, string error)> UploadLogAsync(string deviceId, string logPath)
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                using (var httpClient = CreateApiClient(60))
                using (var form = new MultipartFormDataContent())
                {
                    // The log file stays open until the POST finishes. A missing or locked file
                    // throws here and comes back through the outer catch as the error text.
                    using (var fs = File.OpenRead(logPath))
                    {
                        var fileContent = new StreamContent(fs);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        // The server receives the log as the multipart field "file", named after
                        // the last part of logPath.
                        form.Add(fileContent, "file", Path.GetFileName(logPath));

                        // The device ID is percent-escaped before being added to the path, e.g. a
                        // space becomes %20.
                        string uploadUrl = LogsApiUrl + "/" + Uri.EscapeDataString(deviceId);
                        // ConfigureAwait(false) lets the continuations resume off the caller's
                        // synchronisation context.
                        var response = await httpClient.PostAsync(uploadUrl, form).ConfigureAwait(false);
                        string body  = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        NativeLogger.Info($"[LicenseService] POST {uploadUrl} → {(int)response.StatusCode}");

                        if (!response.IsSuccessStatusCode)
                            return (false, DescribeIfAuthFailure(response.StatusCode) ?? $"Server returned {(int)response.StatusCode}: {body}");

                        return (true, null);
                    }
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] UploadLogAsync failed: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// POSTs an extension token to redeem it. On success the updated license is
        /// downloaded and saved over the existing license file.
        /// Returns (success, errorMessage).
        /// </summary>
        public static async Task<(bool success, string error)> RedeemTokenAsync(string deviceId, string userToken)
        {
            try
            {
                // A blank token is rejected before any network call; a non-blank one is trimmed
                // before it is sent.
                if (string.IsNullOrWhiteSpace(userToken))
                    return (false, "Please enter an extension token.");

                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // API contract: POST /api/Token/redeem { "userToken": "<token>" }
                var payload  = new { userToken = userToken.Trim() };
                string body  = JsonConvert.SerializeObject(payload);

                using (var httpClient = CreateApiClient(30))
                {
                    var content  = new StringContent(body, Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync(TokenRedeemApiUrl, content);
                    string result = await response.Content.ReadAsStringAsync();

                    NativeLogger.Info($"[LicenseService] POST {TokenRedeemApiUrl} → {(int)response.StatusCode}");
                    NativeLogger.Info($"[LicenseService] Redeem response: {result}");

                    // Messages are tried in order: the auth explanation, then the JSON "message"
                    // field, then the raw status and body. For example, a 400 with
                    // {"message":"Token already used"} yields just that text.
                    if (!response.IsSuccessStatusCode)
                        return (false, DescribeIfAuthFailure(response.StatusCode)
                                       ?? ExtractServerMessage(result)
                                       ?? $"Server returned {(int)response.StatusCode}: {result}");

                    // The redeem request carries only the token, so the updated licence is then
                    // fetched by device ID like a fresh activation.
                    string licUrl = LicenseApiUrl + "/" + deviceId;
                    var    licResponse = await httpClient.GetAsync(licUrl);
                    string licContent  = await licResponse.Content.ReadAsStringAsync();

                    NativeLogger.Info($"[LicenseService] GET {licUrl} → {(int)licResponse.StatusCode}");

                    // The download error quotes the server's "message" field when the body has
                    // one, otherwise the raw body.
                    if (!licResponse.IsSuccessStatusCode)
                        return (false, DescribeIfAuthFailure(licResponse.StatusCode)
                                       ?? $"Token redeemed, but downloading the updated license failed ({(int)licResponse.StatusCode}): {ExtractServerMessage(licContent) ?? licContent}");

                    if (string.IsNullOrWhiteSpace(licContent))
                        return (false, "Token redeemed, but the server returned an empty license.");

                    string appDataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AlviVel",
                        "ObdaNor");
                    Directory.CreateDirectory(appDataDir);
                    string licPath = Path.Combine(appDataDir, "license.lic");
                    File.WriteAllText(licPath, licContent, Encoding.UTF8);
                    NativeLogger.Info($"[LicenseService] Extended license saved to {licPath}");

                    return (true, null);
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] RedeemTokenAsync failed: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Creates a checkout session for extending this device's license by the
        /// given number of months. Returns (success, checkoutUrl, sessionId, error).
        /// The caller opens checkoutUrl in the browser, then polls PollForPaymentTokenAsync
        /// with sessionId to pick up the token the payment website hands back.
        /// </summary>
        public static async Task<(bool success, string checkoutUrl, string sessionId, string error)> CreateCheckoutAsync(string deviceId, int months)
        {
            try
            {
                // Zero or negative months are rejected before any network call.
                if (months <= 0)
                    return (false, null, null, "Please select a valid number of months.");

                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                var payload = new { deviceId = deviceId, months = months };
                string body = JsonConvert.SerializeObject(payload);

                using (var httpClient = CreateApiClient(30))
                {
                    var content  = new StringContent(body, Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync(PaymentCheckoutUrl, content);
                    string result = await response.Content.ReadAsStringAsync();

                    NativeLogger.Info($"[LicenseService] POST {PaymentCheckoutUrl} → {(int)response.StatusCode}");

                    if (!response.IsSuccessStatusCode)
                        return (false, null, null, DescribeIfAuthFailure(response.StatusCode)
                                                   ?? ExtractServerMessage(result)
                                                   ?? $"Server returned {(int)response.StatusCode}: {result}");

                    // Both start as null outside the parse so that a non-JSON body leaves them
                    // null and the checks below report what is missing.
                    string checkoutUrl = null;
                    string sessionId = null;
                    try
                    {
                        var parsed = JObject.Parse(result);
                        // Several response field names are accepted, and ?? takes the first one
                        // present: checkoutUrl, url, redirectUrl, then sessionUrl; the session ID
                        // likewise tries sessionId, id, then session.
                        checkoutUrl = (parsed["checkoutUrl"] ?? parsed["url"] ?? parsed["redirectUrl"] ?? parsed["sessionUrl"])?.ToString();
                        sessionId   = (parsed["sessionId"]   ?? parsed["id"]  ?? parsed["session"])?.ToString();
                    }
                    catch { }

                    if (string.IsNullOrWhiteSpace(sessionId))
                    {
                        // With no session field, the ID is taken from the checkout URL's path
                        // instead.
                        sessionId = ExtractSessionIdFromUrl(checkoutUrl);
                    }

                    // Both values are required; the URL is checked first, so a response lacking
                    // both reports the missing URL.
                    if (string.IsNullOrWhiteSpace(checkoutUrl))
                        return (false, null, null, "Checkout created but the server response was missing the payment URL.");

                    if (string.IsNullOrWhiteSpace(sessionId))
                        return (false, null, null, "Checkout created but the payment session id could not be determined.");

                    return (true, checkoutUrl, sessionId, null);
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] CreateCheckoutAsync failed: {ex}");
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Polls the payment API until the payment website has handed back an extension
        /// token for the checkout session, or the window/cancellation expires. Reports
        /// human-readable status through the optional progress callback.
        /// </summary>
        public static async Task<(bool success, string token, string error)> PollForPaymentTokenAsync(
            string sessionId,
            IProgress<string> progress,
            CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sessionId))
                    return (false, null, "Missing payment session id.");

                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // The session ID is escaped into the path. The 10-minute deadline with a 4-second
                // pause gives at most about 150 polls, fewer when requests are slow.
                string url = PaymentTokenUrl + "/" + Uri.EscapeDataString(sessionId);
                DateTime deadline = DateTime.UtcNow.AddMinutes(10.0);

                using (var httpClient = CreateApiClient(20))
                {
                    while (DateTime.UtcNow < deadline)
                    {
                        // Cancellation is checked at the top of each round and also passed to
                        // GetAsync and Task.Delay, so a cancel stops either a request or a wait.
                        ct.ThrowIfCancellationRequested();

                        progress?.Report("Waiting for payment to complete…");

                        try
                        {
                            var response = await httpClient.GetAsync(url, ct);
                            string body = await response.Content.ReadAsStringAsync();

                            // Polling ends only on a success status with a non-empty body that
                            // holds a token field; a 404, or a 200 without a token, keeps it
                            // waiting.
                            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
                            {
                                string tokenFromBody = null;
                                try
                                {
                                    var parsed = JObject.Parse(body);
                                    // Token field names are tried in order: userToken, token, then
                                    // redeemToken.
                                    tokenFromBody = (parsed["userToken"] ?? parsed["token"] ?? parsed["redeemToken"])?.ToString();
                                }
                                catch { }

                                if (!string.IsNullOrWhiteSpace(tokenFromBody))
                                    return (true, tokenFromBody, null);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so that cancellation escapes the catch-all below and
                            // reaches the outer handler, which returns "Cancelled."
                            throw;
                        }
                        catch
                        {
                            // Transient network/parse error - keep polling until the deadline.
                        }

                        await Task.Delay(TimeSpan.FromSeconds(4), ct);
                    }

                    // Reached only when the deadline passes without a token.
                    return (false, null, "Timed out waiting for payment. If you completed payment, use the extension token from your receipt, or contact support@vendor.example.");
                }
            }
            catch (OperationCanceledException)
            {
                return (false, null, "Cancelled.");
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] PollForPaymentTokenAsync failed: {ex}");
                return (false, null, ex.Message);
            }
        }

        private static string ExtractSessionIdFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            try
            {
                // Strip fragment/query, then look for a cs_-prefixed
                // session id as a path segment.
                int hash = url.IndexOf('#');
                // The fragment is cut first because it always follows the query, so "?a=1#b" still
                // leaves the query for the next step.
                if (hash >= 0) url = url.Substring(0, hash);
                int q = url.IndexOf('?');
                if (q >= 0) url = url.Substring(0, q);

                var segments = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var seg in segments)
                {
                    if (seg.StartsWith("cs_", StringComparison.OrdinalIgnoreCase))
                        return seg;
                }

                // With no cs_ segment the last path segment is used, e.g. ".../checkout/abc" gives
                // "abc"; a URL with no segments gives null.
                return segments.Length > 0 ? segments[segments.Length - 1] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the "message" field of a JSON object body. A blank body, non-JSON text, a JSON
        /// array or a missing field all give null, so callers can chain it with ??.
        /// </summary>
        private static string ExtractServerMessage(string body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return null;
                var parsed = JObject.Parse(body);
                return parsed["message"]?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
