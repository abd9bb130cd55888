/*
 * Checks a mod's update manifest over HTTPS in the background and caches one result per plugin
 * GUID. GetOrStart is polled by callers: the first call for a GUID stores a Checking placeholder
 * and starts CheckAsync without awaiting it, later calls return the cached entry, and CheckAsync
 * replaces the entry when the request ends. CheckCoreAsync screens the URL and response and reads
 * at most 16 KB of JSON, and ParseManifest with CompareVersion turn its version field into
 * UpdateAvailable or UpToDate, while every error path yields Failed. Results and StartedChecks are
 * shared between the caller's thread and the request's continuation and guarded by Sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ModSettingsMenu.Api;
using ModSettingsMenu.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModSettingsMenu.Update
{
    internal static class ModUpdateChecker
    {
        /// <summary>
        /// Used both as HttpClient.Timeout and as the per-request cancellation limit.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Checked against the declared Content-Length and against the bytes actually read.
        /// </summary>
        private const int MaxManifestBytes = 16 * 1024;
        /// <summary>
        /// GUID keys are compared ignoring case, so differently cased GUIDs share one entry.
        /// </summary>
        private static readonly Dictionary<string, ModUpdateCheckResult> Results =
            new Dictionary<string, ModUpdateCheckResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// No code here removes a GUID from either collection, so each GUID's check starts at most
        /// once per process.
        /// </summary>
        private static readonly HashSet<string> StartedChecks =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Sync = new object();

        /// <summary>
        /// Redirects are not followed, so a 3xx response fails the status check below.
        /// </summary>
        private static readonly HttpClientHandler ClientHandler =
            new HttpClientHandler { AllowAutoRedirect = false };

        private static readonly HttpClient Client = new HttpClient(ClientHandler)
        {
            Timeout = Timeout,
        };

        public static ModUpdateCheckResult GetOrStart(
            ModConfig mod, string currentVersion)
        {
            // Mods without metadata or a manifest URL get a fresh NotConfigured result, which is
            // not cached.
            if (mod?.Info?.Metadata == null)
            {
                return ModUpdateCheckResult.NotConfigured();
            }

            ModSettingsRegistration registration = mod.Registration;
            if (string.IsNullOrWhiteSpace(registration?.UpdateManifestUrl))
            {
                return ModUpdateCheckResult.NotConfigured();
            }

            string key = mod.Info.Metadata.GUID;
            ModUpdateCheckResult result;
            bool startCheck;
            lock (Sync)
            {
                // The cached entry is returned as is, including the Checking placeholder while the
                // request runs.
                if (Results.TryGetValue(key, out result))
                {
                    return result;
                }

                // The placeholder is stored in the same lock as the Add, so concurrent callers see
                // Checking rather than starting another request.
                startCheck = StartedChecks.Add(key);
                result = ModUpdateCheckResult.Checking();
                Results[key] = result;
            }

            if (startCheck)
            {
                // Not awaited; its outcome reaches callers only through Results.
                CheckAsync(key, currentVersion,
                    registration?.UpdateManifestUrl, registration?.NexusModsId,
                    mod.Info.Metadata.Name);
            }

            return result;
        }

        private static async Task CheckAsync(
            string pluginGuid, string currentVersion, string manifestUrl, int? nexusModsId, string modName)
        {
            // ConfigureAwait(false) means the rest may run on a pool thread instead of the
            // caller's synchronization context, hence the lock when storing.
            ModUpdateCheckResult result =
                await CheckCoreAsync(currentVersion, manifestUrl).ConfigureAwait(false);
            lock (Sync)
            {
                // Replaces the placeholder with a new object; a Checking result a caller already
                // holds is not updated, so the caller must call GetOrStart again.
                Results[pluginGuid] = result;
            }
        }

        private static async Task<ModUpdateCheckResult> CheckCoreAsync(
            string currentVersion, string manifestUrl)
        {
            try
            {
                Uri uri;
                if (!TryValidateHttpsUri(manifestUrl, out uri))
                {
                    return Failed();
                }

                // The token source uses the same 4-second limit and also covers the body read in
                // ReadLimitedStringAsync.
                using (var cts = new System.Threading.CancellationTokenSource(Timeout))
                using (HttpResponseMessage response = await Client
                    .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return Failed();
                    }

                    // A missing content type is accepted; otherwise only the three media types
                    // below pass, compared ignoring case, and MediaType excludes parameters such
                    // as charset.
                    string mediaType = response.Content.Headers.ContentType?.MediaType;
                    if (!string.IsNullOrWhiteSpace(mediaType) &&
                        !mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) &&
                        !mediaType.Equals("text/json", StringComparison.OrdinalIgnoreCase) &&
                        !mediaType.Equals("text/plain", StringComparison.OrdinalIgnoreCase))
                    {
                        return Failed();
                    }

                    // When Content-Length is absent, only the read loop enforces the limit.
                    long? declaredSize = response.Content.Headers.ContentLength;
                    if (declaredSize.HasValue && declaredSize.Value > MaxManifestBytes)
                    {
                        return Failed();
                    }

                    using (System.IO.Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        string json = await ReadLimitedStringAsync(stream, cts.Token).ConfigureAwait(false);
                        return ParseManifest(json, currentVersion);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Timeouts and cancellations fail without logging.
                return Failed();
            }
            catch (Exception ex)
            {
                // Other errors, including invalid JSON and the oversize exception from the read
                // loop, are logged as warnings before failing.
                ModSettingsMenu.Log?.LogWarning("Update check failed: " + ex.Message);
                return Failed();
            }
        }

        private static ModUpdateCheckResult ParseManifest(string json, string currentVersion)
        {
            // Parse throws on invalid JSON or a non-object root, which CheckCoreAsync catches.
            var root = JObject.Parse(json);
            // "version" takes precedence; a non-string value counts as absent, so {"version": 2}
            // falls back to "latestVersion".
            string latestVersion = GetString(root, "version") ?? GetString(root, "latestVersion");
            return CompareVersion(currentVersion, latestVersion);
        }

        private static ModUpdateCheckResult CompareVersion(string currentVersion, string latestVersion)
        {
            // A missing, blank or over-64-character version fails rather than being compared.
            if (string.IsNullOrWhiteSpace(latestVersion) || latestVersion.Length > 64)
            {
                return Failed();
            }

            bool available = IsRemoteVersionNewer(currentVersion, latestVersion);
            return new ModUpdateCheckResult
            {
                Status = available
                    ? ModUpdateCheckStatus.UpdateAvailable
                    : ModUpdateCheckStatus.UpToDate,
                LatestVersion = latestVersion,
            };
        }

        private static string GetString(JObject root, string propertyName)
        {
            JToken token = root[propertyName];
            return token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
        }

        /// <summary>
        /// Reads 1 KB chunks and throws once the total would pass 16384 bytes, so exactly 16384
        /// bytes pass and one more throws; the UTF-8 text keeps a leading byte order mark, which is
        /// stripped before parsing.
        /// </summary>
        private static async Task<string> ReadLimitedStringAsync(
            System.IO.Stream stream, System.Threading.CancellationToken cancellationToken)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                byte[] buffer = new byte[1024];
                while (true)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    if (memory.Length + read > MaxManifestBytes)
                    {
                        throw new InvalidOperationException("Manifest too large.");
                    }

                    memory.Write(buffer, 0, read);
                }

                string json = Encoding.UTF8.GetString(memory.ToArray());
                return json.Length > 0 && json[0] == '\uFEFF' ? json.Substring(1) : json;
            }
        }

        private static bool TryValidateHttpsUri(string url, out Uri uri)
        {
            uri = null;
            // Rejects blank strings, strings over 2048 characters, and anything that is not an
            // absolute URI.
            if (string.IsNullOrWhiteSpace(url) || url.Length > 2048 ||
                !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            // Only https is allowed, with no user info, no file or loopback URI, and a recognised
            // host type.
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.UserInfo.Length > 0 || uri.IsFile || uri.IsLoopback ||
                uri.HostNameType == UriHostNameType.Unknown)
            {
                return false;
            }

            // Literal IP hosts are screened; host names are not resolved, so only literal
            // addresses reach IsUnsafeAddress.
            if ((uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6) &&
                IPAddress.TryParse(uri.DnsSafeHost, out IPAddress address) && IsUnsafeAddress(address))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects IPv4 10/8, 127/8, 0/8, 169.254/16, 172.16 to 172.31 and 192.168/16; any family
        /// other than IPv4 or IPv6 counts as unsafe, and IPv6 link-local, site-local, multicast,
        /// None, Any and loopback are rejected.
        /// </summary>
        private static bool IsUnsafeAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] bytes = address.GetAddressBytes();
                return bytes[0] == 10 || bytes[0] == 127 || bytes[0] == 0 ||
                    (bytes[0] == 169 && bytes[1] == 254) ||
                    (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                    (bytes[0] == 192 && bytes[1] == 168);
            }

            return address.AddressFamily != AddressFamily.InterNetworkV6 ||
                   (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast ||
                    address.Equals(IPAddress.IPv6None) || address.Equals(IPAddress.IPv6Any) ||
                    address.Equals(IPAddress.IPv6Loopback));
        }

        /// <summary>
        /// Compares numeric parts left to right, with missing parts counting as 0, so "1.2" equals
        /// "1.2.0" and equal versions are not newer; "1.2.9" against remote "1.10" is newer because
        /// 10 &gt; 2 at the second part.
        /// </summary>
        private static bool IsRemoteVersionNewer(string currentVersion, string latestVersion)
        {
            int[] current = ParseVersionParts(currentVersion);
            int[] remote = ParseVersionParts(latestVersion);
            int count = Math.Max(current.Length, remote.Length);
            for (int index = 0; index < count; index++)
            {
                int currentPart = index < current.Length ? current[index] : 0;
                int remotePart = index < remote.Length ? remote[index] : 0;
                if (remotePart > currentPart)
                {
                    return true;
                }

                if (remotePart < currentPart)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on '.', '-' and '_' and keeps each part's leading digits; parts with none or that
        /// overflow int become 0, e.g. "1.4.0-beta2" gives [1,4,0,0] and "v2" gives [0].
        /// </summary>
        private static int[] ParseVersionParts(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return Array.Empty<int>();
            }

            return version.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part =>
                {
                    int result;
                    return int.TryParse(
                        new string(part.TakeWhile(char.IsDigit).ToArray()), out result)
                        ? result
                        : 0;
                })
                .ToArray();
        }

        /// <summary>
        /// A Failed result carries no LatestVersion.
        /// </summary>
        private static ModUpdateCheckResult Failed()
        {
            return new ModUpdateCheckResult { Status = ModUpdateCheckStatus.Failed };
        }
    }
}
