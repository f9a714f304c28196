using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace FabConnector
{
    // A saved sign-in, either with a TorteVo account or as a guest. A guest gives only a
    // name, email, and company; for everything else a guest is signed in as far as
    // FabConnector is concerned.
    public sealed class ConnectorSession
    {
        /// <summary>
        /// Load treats an expiry at or before now as no session.
        /// </summary>
        [JsonProperty("expires_at")] public DateTime ExpiresAtUtc { get; set; }

        // The person signed in without a TorteVo account. Only present for a guest.
        [JsonProperty("guest_name")] public string GuestName { get; set; }
        [JsonProperty("guest_email")] public string GuestEmail { get; set; }
        [JsonProperty("guest_company")] public string GuestCompany { get; set; }

        /// <summary>
        /// Only "guest" makes a guest; any other Kind, including the default "account", is an
        /// account.
        /// </summary>
        [JsonIgnore] public bool IsGuest => Kind == "guest";

        [JsonIgnore] public string Describe => IsGuest
            ? $"{GuestName}, {GuestCompany} (no account: {GuestEmail})"
            : UserLabel;

        // Where the website lives: the address the person opens for TorteVo's own pages,
        // with the device's "/connect" ending stripped off.
        public static string WebRoot(string verificationUri)
        {
            // Everything from the last "/connect" on is cut. When it is missing or at position 0
            // the address stays whole; trailing slashes are then trimmed.
            int at = verificationUri.LastIndexOf("/connect", StringComparison.OrdinalIgnoreCase);
            string root = at > 0 ? verificationUri.Substring(0, at) : verificationUri;
            return root.TrimEnd('/');
        }

        [JsonProperty("base_url")] public string BaseUrl { get; set; } = "";
        [JsonProperty("web_url")] public string WebUrl { get; set; } = "";
        [JsonProperty("token")] public string Token { get; set; } = "";
        [JsonProperty("user")] public string UserLabel { get; set; } = "";
        [JsonProperty("kind")] public string Kind { get; set; } = "account";
        [JsonProperty("identity")] public string Identity { get; set; } = "";

        /// <summary>
        /// Differs from the history's, so one kind of file cannot be unprotected as the other.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("TorteVo.FabConnector.session/1");

        private static string Folder => AppInfo.UserFolder;

        private static string FileFor(string baseUrl)
        {
            // One file per TorteVo address, so signing in to a development server never
            // overwrites the session for the released site.
            using (var sha = SHA256.Create())
            {
                // The address is lower-cased and has no trailing slash, so differences in case or
                // a trailing slash still reach the same file.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(baseUrl.TrimEnd('/').ToLowerInvariant()));
                var tag = BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
                return Path.Combine(Folder, "session-" + tag + ".dat");
            }
        }

        public static ConnectorSession? Load(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            try
            {
                var path = FileFor(baseUrl);
                if (!File.Exists(path)) return null;
                var json = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                        DataProtectionScope.CurrentUser));
                var s = JsonConvert.DeserializeObject<ConnectorSession>(json);
                // An expired session returns null but its file is left in place.
                if (s is null || s.ExpiresAtUtc <= DateTime.UtcNow) return null;
                // The address stored inside must match the one asked for, ignoring case and a
                // trailing slash.
                if (!string.Equals(s.BaseUrl.TrimEnd('/'), baseUrl.TrimEnd('/'),
                        StringComparison.OrdinalIgnoreCase)) return null;
                return s;
            }
            catch (Exception ex)
            {
                // Unreadable is the same as absent, but worth saying: it means signing in
                // again, and not knowing why looks like the tool simply refused to remember.
                Logger.Warn($"Saved TorteVo sign-in could not be read; signing in again is " +
                            $"needed. ({ex.GetType().Name})");
                return null;
            }
        }

        /// <summary>
        /// Unlike Load, failures here are not caught; they reach the caller.
        /// </summary>
        public void Save()
        {
            // Encrypted to this Windows account: another person on the same machine cannot
            // read it, and neither can this account off the machine it was saved on.
            Directory.CreateDirectory(Folder);
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)),
                Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FileFor(BaseUrl), bytes);
        }

        public static void Forget(string baseUrl)
        {
            try
            {
                var path = FileFor(baseUrl);
                // A missing file is not an error, and a failed delete is only logged.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not remove the saved TorteVo sign-in: {ex.Message}");
            }
        }
    }

}
