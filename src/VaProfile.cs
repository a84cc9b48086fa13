/*
 * Builds the settings profile that the client uses for branding, server endpoints, update channel
 * and licence data, and checks for newer client builds. VaProfileManager keeps one shared current
 * profile. At start it overlays a JSON file beside the executable onto built-in defaults. It then
 * asks the crew-center server for a profile, first through a native-module status endpoint and
 * then through a bootstrap endpoint, and keeps the local defaults if neither answers usefully.
 * VersionCheckService queries an update feed that answers in either a pipe-delimited or a JSON
 * format, and compares version strings to fill a VersionCheckResult.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EvneRio
{
    /// <summary>
    /// Mutable profile. Several properties use private backing fields so that blank values turn
    /// into defaults when read, and endpoint and colour properties are computed again on every
    /// read.
    /// </summary>
    public class VaProfile
    {
        /// <summary>
        /// Stored already trimmed and lower-cased by the UpdateChannel setter; the getter
        /// normalizes again, so a value that reaches the field still reads back clean.
        /// </summary>
        private string updateChannel;
        /// <summary>
        /// Explicit update URL. When it is blank, MivoTorUpdateUrl builds one from the channel
        /// instead.
        /// </summary>
        private string mivoTorUpdateUrl;
        /// <summary>
        /// Explicit licence check URL. When it is blank, LicenseVerifyUrl returns a fixed built-in
        /// endpoint.
        /// </summary>
        private string licenseVerifyUrl;
        public string Product { get; set; }
        public string Distribution { get; set; }
        public string LicenseKey { get; set; }
        public string ServerType { get; set; }

        public string UpdateChannel
        {
            // Both accessors map null or whitespace to "stable" and otherwise trim and lower-case,
            // so "  Beta " is read back as "beta".
            get { return string.IsNullOrWhiteSpace(updateChannel) ? "stable" : updateChannel.Trim().ToLowerInvariant(); }
            set { updateChannel = string.IsNullOrWhiteSpace(value) ? "stable" : value.Trim().ToLowerInvariant(); }
        }

        public string MivoTorUpdateUrl
        {
            get
            {
                // An explicit value wins, and it is only trimmed. CreateDefault and every loader
                // assign an explicit URL, so the channel-derived branch is reached only when a
                // caller clears it.
                if (!string.IsNullOrWhiteSpace(mivoTorUpdateUrl)) return mivoTorUpdateUrl.Trim();
                return AppConstants.BuildUpdateChannelUrl(UpdateChannel);
            }
            set { mivoTorUpdateUrl = value; }
        }

        public string LicenseVerifyUrl
        {
            get
            {
                // The same override rule applies here. A blank override falls through to the
                // built-in verification endpoint, and that is the case for the default profile.
                if (!string.IsNullOrWhiteSpace(licenseVerifyUrl)) return licenseVerifyUrl.Trim();
                return "https://vendor.example/api/licenses/verify.php";
            }
            set { licenseVerifyUrl = value; }
        }

        public string CrewCenterUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string VaName { get; set; }
        public string ShortName { get; set; }
        public string AppName { get; set; }
        public string PrimaryColorHex { get; set; }
        public string LogoUrl { get; set; }
        public string IconUrl { get; set; }
        public string ClientToken { get; set; }
        public string LoginEndpoint { get; set; }
        /// <summary>
        /// The four endpoint properties may hold a relative path or a full http(s) URL; the
        /// matching *Url properties turn either form into an absolute address.
        /// </summary>
        public string GetBidEndpoint { get; set; }
        public string PositionEndpoint { get; set; }
        public string SubmitLogEndpoint { get; set; }
        /// <summary>
        /// Set when the local config or a server load failed. The profile carrying it is still used
        /// as the current one, so callers can show the message without losing their settings.
        /// </summary>
        public string BootstrapError { get; set; }

        /// <summary>
        /// Each read resolves against the CrewCenterUrl of that moment, so a later change to the
        /// base URL shows up at once.
        /// </summary>
        public string LoginUrl
        {
            get { return BuildAbsoluteUrl(LoginEndpoint); }
        }

        public string GetBidUrl
        {
            get { return BuildAbsoluteUrl(GetBidEndpoint); }
        }

        public string PositionUrl
        {
            get { return BuildAbsoluteUrl(PositionEndpoint); }
        }

        public string SubmitLogUrl
        {
            get { return BuildAbsoluteUrl(SubmitLogEndpoint); }
        }

        public Color PrimaryColor
        {
            // The fallback colour is the same colour as the default "#de1923" (de=222, 19=25,
            // 23=35), so an unparsable hex value looks like the default.
            get { return ParseColor(PrimaryColorHex, Color.FromArgb(222, 25, 35)); }
        }

        public static VaProfile CreateDefault()
        {
            // Returns a fresh instance on each call, so loaders can change their copy freely. The
            // endpoints are relative and CrewCenterUrl is blank, so LoginUrl at this stage is just
            // the path.
            return new VaProfile
            {
                Product = "mivoTor Free",
                Distribution = "free",
                LicenseKey = "",
                ServerType = "Auto",
                UpdateChannel = "stable",
                MivoTorUpdateUrl = "https://vendor.example/free/update.json",
                LicenseVerifyUrl = "",
                CrewCenterUrl = "",
                WebsiteUrl = "",
                VaName = "",
                ShortName = "",
                AppName = "mivoTor Free",
                PrimaryColorHex = "#de1923",
                LogoUrl = "",
                IconUrl = "",
                ClientToken = "",
                LoginEndpoint = "/acars/login.php",
                GetBidEndpoint = "/acars/get_bid.php",
                PositionEndpoint = "/acars/position.php",
                SubmitLogEndpoint = "/acars/submit_log.php"
            };
        }

        public string GetBrandTitle()
        {
            // A blank name falls back to the fixed product title.
            if (string.IsNullOrWhiteSpace(VaName))
                return "mivoTor Free";

            // Upper-cases the name and splits it on spaces, dropping empty pieces. "blue sky air
            // lines" becomes "BLUE" on the first line and "SKY AIR" on the second, and the fourth
            // word onward is dropped.
            var parts = VaName.Trim().ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
                return parts[0];
            if (parts.Length == 2)
                return parts[0] + "\r\n" + parts[1];
            return parts[0] + "\r\n" + parts[1] + " " + parts[2];
        }

        private string BuildAbsoluteUrl(string endpoint)
        {
            // A blank endpoint gives an empty URL rather than the bare base URL.
            if (string.IsNullOrWhiteSpace(endpoint))
                return "";

            endpoint = endpoint.Trim();
            // Full http or https URLs are returned trimmed and are not joined to the crew center.
            if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return endpoint;

            // Trailing slashes are removed from the base, so base "B/" with endpoint "acars/x.php"
            // or "/acars/x.php" both give "B/acars/x.php". A blank base leaves just the path.
            var baseUrl = string.IsNullOrWhiteSpace(CrewCenterUrl) ? "" : CrewCenterUrl.Trim().TrimEnd('/');
            if (endpoint.StartsWith("/"))
                return baseUrl + endpoint;

            return baseUrl + "/" + endpoint;
        }

        private static Color ParseColor(string value, Color fallback)
        {
            // Accepts exactly six hex digits with an optional leading '#'. Three- or eight-digit
            // forms return the fallback. A non-hex digit makes Convert.ToInt32 throw, and the
            // catch turns that into the fallback too. For example, "#1A2B3C" gives (26, 43, 60).
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return fallback;

                value = value.Trim();
                if (value.StartsWith("#"))
                    value = value.Substring(1);
                if (value.Length != 6)
                    return fallback;

                int r = Convert.ToInt32(value.Substring(0, 2), 16);
                int g = Convert.ToInt32(value.Substring(2, 2), 16);
                int b = Convert.ToInt32(value.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            catch
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Owns the shared current profile. Initialize, ReloadFromUrl and UseProfile each replace it
    /// with a whole new object rather than editing it.
    /// </summary>
    public static class VaProfileManager
    {
        /// <summary>
        /// Seeded with defaults so that Current can be read before Initialize runs.
        /// </summary>
        private static VaProfile current = VaProfile.CreateDefault();

        public static VaProfile Current
        {
            get
            {
                // Recreates defaults if the field is ever null, so callers never get a null
                // profile.
                if (current == null) current = VaProfile.CreateDefault();
                return current;
            }
        }

        public static string LocalConfigPath
        {
            // The config file lives in the executable's startup folder, so that folder must be
            // writable when the template or a save is written.
            get { return Path.Combine(Application.StartupPath, "acars_config.json"); }
        }

        public static void Initialize()
        {
            // Local settings are overlaid onto this object. It also serves as the result if the
            // server load fails.
            var fallback = VaProfile.CreateDefault();

            try
            {
                // Runs before the read so that a first run creates the template and then reads it
                // back like any existing file.
                EnsureLocalConfigFile();
                // An empty string makes ApplyLocalConfig return without changes.
                var json = File.Exists(LocalConfigPath) ? File.ReadAllText(LocalConfigPath, Encoding.UTF8) : "";
                ApplyLocalConfig(fallback, json);

                // Network failures are caught inside the loaders and stored on
                // fallback.BootstrapError, so this catch mostly sees file I/O errors. By then
                // fallback may already hold part of the local settings.
                var serverProfile = TryLoadServerProfile(fallback.CrewCenterUrl, fallback);
                current = serverProfile != null ? serverProfile : fallback;
            }
            catch (Exception ex)
            {
                fallback.BootstrapError = ex.Message;
                current = fallback;
            }
        }

        private static void EnsureLocalConfigFile()
        {
            // Only writes when the file is missing, so a user's edited file is never replaced
            // here.
            if (File.Exists(LocalConfigPath)) return;

            // The template holds example distribution, crew-center and licence values that the
            // user is expected to edit.
            string template = "{\r\n" +
                "  \"product\": \"" + EscapeJson("mivoTor Free") + "\",\r\n" +
                "  \"distribution\": \"airline-demo\",\r\n" +
                "  \"crewCenterUrl\": \"https://crew.airline.example\",\r\n" +
                "  \"updateChannel\": \"stable\",\r\n" +
                "  \"licenseKey\": \"LICENSE-KEY-PLACEHOLDER\"\r\n" +
                "}\r\n";

            File.WriteAllText(LocalConfigPath, template, Encoding.UTF8);
        }

        private static void ApplyLocalConfig(VaProfile profile, string json)
        {
            // A null profile or empty text leaves the profile unchanged, including its explicit
            // update URL.
            if (profile == null || string.IsNullOrWhiteSpace(json)) return;

            // Each key is applied only when it has a non-blank string value, so a missing or empty
            // key keeps the default already on the profile.
            string product = ExtractJsonString(json, "product");
            if (!string.IsNullOrWhiteSpace(product))
                profile.Product = product;

            string distribution = ExtractJsonString(json, "distribution");
            if (!string.IsNullOrWhiteSpace(distribution))
                profile.Distribution = distribution;

            string crewCenterUrl = ExtractJsonString(json, "crewCenterUrl");
            if (!string.IsNullOrWhiteSpace(crewCenterUrl))
                profile.CrewCenterUrl = NormalizeUrl(crewCenterUrl);

            // Unlike the other keys, a missing channel is reset to "stable" instead of being left
            // as it was.
            string updateChannel = ExtractJsonString(json, "updateChannel");
            if (!string.IsNullOrWhiteSpace(updateChannel))
                profile.UpdateChannel = updateChannel;
            else
                profile.UpdateChannel = "stable";

            string licenseKey = ExtractJsonString(json, "licenseKey");
            if (!string.IsNullOrWhiteSpace(licenseKey))
                profile.LicenseKey = licenseKey;

            string licenseVerifyUrl = ExtractJsonString(json, "licenseVerifyUrl");
            if (!string.IsNullOrWhiteSpace(licenseVerifyUrl))
                profile.LicenseVerifyUrl = licenseVerifyUrl;

            // Always rebuilt from the channel, so no key in the local file can set the update URL
            // directly.
            profile.MivoTorUpdateUrl = AppConstants.BuildUpdateChannelUrl(profile.UpdateChannel);
        }

        public static void SaveLocalConfig(string crewCenterUrl)
        {
            // The only value this overload changes is the crew-center URL; distribution, channel
            // and licence key are copied from Current.
            SaveLocalConfigWithChannel(crewCenterUrl, Current.Distribution, Current.UpdateChannel, Current.LicenseKey);
        }

        public static void SaveLocalConfig(string crewCenterUrl, string distribution, string legacyMivoTorUpdateUrl)
        {
            var channel = Current.UpdateChannel;
            // The third argument counts as a channel name only when it contains neither "://" nor
            // "/". "beta" therefore becomes the channel, while a full update URL keeps the current
            // channel.
            if (!string.IsNullOrWhiteSpace(legacyMivoTorUpdateUrl) &&
                legacyMivoTorUpdateUrl.IndexOf("://", StringComparison.OrdinalIgnoreCase) < 0 &&
                legacyMivoTorUpdateUrl.IndexOf("/", StringComparison.OrdinalIgnoreCase) < 0)
            {
                channel = legacyMivoTorUpdateUrl;
            }

            SaveLocalConfigWithChannel(crewCenterUrl, distribution, channel, Current.LicenseKey);
        }

        public static void SaveLocalConfigWithChannel(string crewCenterUrl, string distribution, string updateChannel)
        {
            // Carries the current licence key forward so that saving settings does not erase it.
            SaveLocalConfigWithChannel(crewCenterUrl, distribution, updateChannel, Current.LicenseKey);
        }

        public static void SaveLocalConfigWithChannel(string crewCenterUrl, string distribution, string updateChannel, string licenseKey)
        {
            // Rewrites the whole file with exactly five keys, and product is always the fixed
            // name. Any other key in the file, such as licenseVerifyUrl, is not written back. A
            // blank distribution becomes "custom" and the channel is normalized the same way
            // UpdateChannel does it.
            string json = "{\r\n" +
                "  \"product\": \"" + EscapeJson("mivoTor Free") + "\",\r\n" +
                "  \"distribution\": \"" + EscapeJson(string.IsNullOrWhiteSpace(distribution) ? "custom" : distribution.Trim()) + "\",\r\n" +
                "  \"crewCenterUrl\": \"" + EscapeJson(NormalizeUrl(crewCenterUrl)) + "\",\r\n" +
                "  \"updateChannel\": \"" + EscapeJson(string.IsNullOrWhiteSpace(updateChannel) ? "stable" : updateChannel.Trim().ToLowerInvariant()) + "\",\r\n" +
                "  \"licenseKey\": \"" + EscapeJson(licenseKey ?? "") + "\"\r\n" +
                "}\r\n";

            // Only the file is written; Current is not changed, so callers reload to apply the new
            // values.
            File.WriteAllText(LocalConfigPath, json, Encoding.UTF8);
        }

        public static VaProfile ReloadFromUrl(string crewCenterUrl)
        {
            // Starts from defaults, so branding from the previous profile is reset. Distribution,
            // channel, licence key and licence check URL are carried over from Current.
            var fallback = VaProfile.CreateDefault();
            fallback.CrewCenterUrl = NormalizeUrl(crewCenterUrl);
            fallback.Distribution = Current.Distribution;
            fallback.UpdateChannel = Current.UpdateChannel;
            fallback.LicenseKey = Current.LicenseKey;
            fallback.LicenseVerifyUrl = Current.LicenseVerifyUrl;
            fallback.MivoTorUpdateUrl = AppConstants.BuildUpdateChannelUrl(fallback.UpdateChannel);

            var serverProfile = TryLoadServerProfile(fallback.CrewCenterUrl, fallback);
            // Replaces the shared profile and returns it, so the caller reads exactly what was
            // stored.
            current = serverProfile != null ? serverProfile : fallback;
            return current;
        }

        public static void UseProfile(VaProfile profile)
        {
            // Null is replaced with defaults to keep the never-null rule of Current.
            current = profile ?? VaProfile.CreateDefault();
        }

        private static VaProfile TryLoadServerProfile(string crewCenterUrl, VaProfile fallback)
        {
            // The native-module endpoint is tried first. Its null result means "not this kind of
            // server" and leads to the bootstrap endpoint.
            var nativeModuleProfile = TryLoadNativeModuleStatus(crewCenterUrl, fallback);
            if (nativeModuleProfile != null)
                return nativeModuleProfile;

            // TryLoadBootstrap returns the fallback object itself on a blank URL, a bad response
            // or an exception, so this path does not produce null from a non-null fallback.
            return TryLoadBootstrap(crewCenterUrl, fallback);
        }

        /// <summary>
        /// A response counts as native-module only if both "mivotor_api" and "native_module"
        /// appear as quoted names somewhere in the text. Any network or parse exception yields
        /// null, so the next source is tried.
        /// </summary>
        private static VaProfile TryLoadNativeModuleStatus(string crewCenterUrl, VaProfile fallback)
        {
            // A blank URL returns null here and lets TryLoadBootstrap deal with the blank case.
            if (string.IsNullOrWhiteSpace(crewCenterUrl)) return null;

            var url = NormalizeUrl(crewCenterUrl) + "/api/mivotor/status";
            try
            {
                // Assigning SecurityProtocol changes the protocol setting for the whole process,
                // not only for this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new System.Net.WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", "mivoTor Free " + AppConstants.AppVersion);
                    var json = client.DownloadString(url);
                    if (string.IsNullOrWhiteSpace(json) ||
                        json.IndexOf("\"mivotor_api\"", StringComparison.OrdinalIgnoreCase) < 0 ||
                        json.IndexOf("\"native_module\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return null;
                    }

                    // Copies every branding and identity field from the fallback, so values the
                    // server leaves out keep their earlier values instead of the defaults.
                    var profile = VaProfile.CreateDefault();
                    profile.Product = fallback.Product;
                    profile.Distribution = fallback.Distribution;
                    // Fixed server type for this path; the serverType key below may still override
                    // it.
                    profile.ServerType = "phpVMS7NativeModule";
                    profile.UpdateChannel = fallback.UpdateChannel;
                    profile.LicenseKey = fallback.LicenseKey;
                    profile.LicenseVerifyUrl = fallback.LicenseVerifyUrl;
                    profile.MivoTorUpdateUrl = AppConstants.BuildUpdateChannelUrl(profile.UpdateChannel);
                    profile.CrewCenterUrl = NormalizeUrl(crewCenterUrl);
                    profile.WebsiteUrl = fallback.WebsiteUrl;
                    profile.VaName = fallback.VaName;
                    profile.ShortName = fallback.ShortName;
                    profile.AppName = fallback.AppName;
                    profile.PrimaryColorHex = fallback.PrimaryColorHex;
                    profile.LogoUrl = fallback.LogoUrl;
                    profile.IconUrl = fallback.IconUrl;
                    profile.ClientToken = fallback.ClientToken;

                    // Each key overrides only when the server sends a non-blank string, so the
                    // server cannot clear a field that is already set.
                    ApplyIfPresent(json, "name", value => profile.VaName = value);
                    ApplyIfPresent(json, "shortName", value => profile.ShortName = value);
                    ApplyIfPresent(json, "appName", value => profile.AppName = value);
                    ApplyIfPresent(json, "website", value => profile.WebsiteUrl = value);
                    ApplyIfPresent(json, "crewCenter", value => profile.CrewCenterUrl = NormalizeUrl(value));
                    ApplyIfPresent(json, "primaryColor", value => profile.PrimaryColorHex = value);
                    ApplyIfPresent(json, "logoUrl", value => profile.LogoUrl = value);
                    ApplyIfPresent(json, "iconUrl", value => profile.IconUrl = value);
                    ApplyIfPresent(json, "clientToken", value => profile.ClientToken = value);
                    ApplyIfPresent(json, "serverType", value => profile.ServerType = value);

                    // Native-module endpoint defaults are set before the overrides, so the server
                    // can still send its own paths or full URLs.
                    profile.LoginEndpoint = "/api/mivotor/auth";
                    profile.GetBidEndpoint = "/api/mivotor/bids";
                    profile.PositionEndpoint = "/api/mivotor/position";
                    profile.SubmitLogEndpoint = "/api/mivotor/finish";
                    ApplyIfPresent(json, "login", value => profile.LoginEndpoint = value);
                    ApplyIfPresent(json, "getBid", value => profile.GetBidEndpoint = value);
                    ApplyIfPresent(json, "position", value => profile.PositionEndpoint = value);
                    ApplyIfPresent(json, "submitLog", value => profile.SubmitLogEndpoint = value);
                    return profile;
                }
            }
            catch
            {
                return null;
            }
        }

        private static VaProfile TryLoadBootstrap(string crewCenterUrl, VaProfile fallback)
        {
            // With no crew center there is nothing to ask, and the fallback is returned unchanged.
            if (string.IsNullOrWhiteSpace(crewCenterUrl)) return fallback;

            var url = NormalizeUrl(crewCenterUrl) + "/acars/bootstrap.php";
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new System.Net.WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", "mivoTor Free " + AppConstants.AppVersion);
                    var json = client.DownloadString(url);
                    // The response only has to contain a quoted "status" name; its value is not
                    // checked. Anything else records an error on the caller's fallback, which this
                    // method modifies, and returns it.
                    if (string.IsNullOrWhiteSpace(json) || json.IndexOf("\"status\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        fallback.BootstrapError = "Invalid bootstrap response.";
                        return fallback;
                    }

                    // Unlike the native-module path, branding fields are not copied from the
                    // fallback. They start from defaults, and endpoints keep the default relative
                    // paths unless the server sends replacements.
                    var profile = VaProfile.CreateDefault();
                    profile.Product = fallback.Product;
                    profile.Distribution = fallback.Distribution;
                    profile.ServerType = fallback.ServerType;
                    profile.UpdateChannel = fallback.UpdateChannel;
                    profile.LicenseKey = fallback.LicenseKey;
                    profile.LicenseVerifyUrl = fallback.LicenseVerifyUrl;
                    profile.MivoTorUpdateUrl = AppConstants.BuildUpdateChannelUrl(profile.UpdateChannel);
                    profile.CrewCenterUrl = NormalizeUrl(crewCenterUrl);

                    ApplyIfPresent(json, "name", value => profile.VaName = value);
                    ApplyIfPresent(json, "shortName", value => profile.ShortName = value);
                    ApplyIfPresent(json, "appName", value => profile.AppName = value);
                    ApplyIfPresent(json, "website", value => profile.WebsiteUrl = value);
                    ApplyIfPresent(json, "crewCenter", value => profile.CrewCenterUrl = NormalizeUrl(value));
                    ApplyIfPresent(json, "primaryColor", value => profile.PrimaryColorHex = value);
                    ApplyIfPresent(json, "logoUrl", value => profile.LogoUrl = value);
                    ApplyIfPresent(json, "iconUrl", value => profile.IconUrl = value);
                    ApplyIfPresent(json, "clientToken", value => profile.ClientToken = value);
                    ApplyIfPresent(json, "serverType", value => profile.ServerType = value);
                    ApplyIfPresent(json, "login", value => profile.LoginEndpoint = value);
                    ApplyIfPresent(json, "getBid", value => profile.GetBidEndpoint = value);
                    ApplyIfPresent(json, "position", value => profile.PositionEndpoint = value);
                    ApplyIfPresent(json, "submitLog", value => profile.SubmitLogEndpoint = value);
                    return profile;
                }
            }
            catch (Exception ex)
            {
                // The exception text is stored on the fallback and the fallback is returned, so
                // Initialize and ReloadFromUrl still get a usable profile.
                fallback.BootstrapError = ex.Message;
                return fallback;
            }
        }

        private static void ApplyIfPresent(string json, string key, Action<string> setter)
        {
            // Blank values are skipped, so the setter runs only when there is real text.
            var value = ExtractJsonString(json, key);
            if (!string.IsNullOrWhiteSpace(value))
                setter(value);
        }

        private static string ExtractJsonString(string json, string key)
        {
            // Returns the first "key": "string" pair found anywhere in the text, at any nesting
            // depth, with the key matched case-insensitively. Number, boolean and null values do
            // not match and give "".
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return "";
            var match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<value>(?:\\\\.|[^\\\"])*)\\\"",
                RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            return match.Groups["value"].Value
                .Replace("\\/", "/")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Trim();
        }

        private static string EscapeJson(string value)
        {
            if (value == null) return "";
            // Backslashes are doubled first so that the backslashes added for quotes are not
            // doubled again. CR and LF are removed rather than escaped, which keeps each value on
            // one line.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        private static string NormalizeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Removes every trailing slash: "B//" becomes "B". Blank input becomes "".
            return value.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// Outcome of one version check. Success is false unless a response was parsed, and on failure
    /// ErrorMessage holds the reason.
    /// </summary>
    public class VersionCheckResult
    {
        public bool Success { get; set; }
        public string RawResponse { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string MinimumVersion { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public bool IsUpdateRequired { get; set; }
        public string DownloadUrl { get; set; }
        public string InstallerFileName { get; set; }
        public string ChecksumSha256 { get; set; }
        public string ReleaseNotesUrl { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static class VersionCheckService
    {
        public static VersionCheckResult Check(AuthSession session)
        {
            // Prefilled with the running version as latest and minimum and both flags false, so
            // any early return means "no update".
            var result = new VersionCheckResult
            {
                Success = false,
                CurrentVersion = AppConstants.AppVersion,
                LatestVersion = AppConstants.AppVersion,
                MinimumVersion = AppConstants.AppVersion,
                IsUpdateAvailable = false,
                IsUpdateRequired = false,
                DownloadUrl = "",
                InstallerFileName = "",
                ChecksumSha256 = "",
                ReleaseNotesUrl = "",
                Message = ""
            };

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // A blank configured feed URL falls back to a fixed built-in feed.
                var url = AppConstants.ServerVersionUrl;
                if (string.IsNullOrWhiteSpace(url))
                    url = "https://vendor.example/free/update.json";

                // The ticks value makes every request URL different, which keeps a cached feed
                // response from being reused.
                url = AppendQuery(
                    url,
                    "appVersion=" + Uri.EscapeDataString(AppConstants.AppVersion) +
                    "&distribution=" + Uri.EscapeDataString(AppConstants.Distribution ?? "") +
                    "&channel=" + Uri.EscapeDataString(AppConstants.UpdateChannel ?? "") +
                    "&cacheBust=" + DateTime.UtcNow.Ticks.ToString());

                using (var client = new System.Net.WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", "mivoTor Free " + AppConstants.AppVersion);

                    // Trimmed before the prefix test so leading whitespace does not hide the pipe
                    // format. The raw text is kept on the result for diagnostics.
                    var response = client.DownloadString(url).Trim();
                    result.RawResponse = response;

                    if (response.StartsWith("OK|"))
                        return ParseLegacyPipeResponse(result, response);

                    return ParseCentralJsonResponse(result, response);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        private static VersionCheckResult ParseCentralJsonResponse(VersionCheckResult result, string json)
        {
            // Whitespace-only text gives an error result and leaves Success false.
            if (string.IsNullOrWhiteSpace(json))
            {
                result.ErrorMessage = "Empty mivoTor Free version response.";
                return result;
            }

            var product = ExtractJsonString(json, "product");
            // A missing product is accepted; only a different product name is rejected, compared
            // without regard to case.
            if (!string.IsNullOrWhiteSpace(product) &&
                !string.Equals(product, "mivoTor Free", StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorMessage = "Version response product mismatch.";
                return result;
            }

            var latestVersion = ExtractJsonString(json, "latestVersion");
            var minimumVersion = ExtractJsonString(json, "minimumVersion");
            var downloadUrl = ExtractJsonString(json, "downloadUrl");
            var installerFileName = ExtractJsonString(json, "installerFileName");
            var checksum = ExtractJsonString(json, "checksumSha256");
            // Accepts "sha256" as an alternative key for the checksum.
            if (string.IsNullOrWhiteSpace(checksum))
                checksum = ExtractJsonString(json, "sha256");
            var releaseNotesUrl = ExtractJsonString(json, "releaseNotesUrl");
            var message = ExtractJsonString(json, "message");

            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                result.ErrorMessage = "Invalid mivoTor Free version response.";
                return result;
            }

            // Without a minimum, the latest version becomes the minimum. For a client at 1.2.0
            // with latest 1.3.0, both IsUpdateAvailable and IsUpdateRequired are then true.
            if (string.IsNullOrWhiteSpace(minimumVersion))
                minimumVersion = latestVersion;

            result.Success = true;
            result.LatestVersion = latestVersion;
            result.MinimumVersion = minimumVersion;
            result.DownloadUrl = downloadUrl;
            result.InstallerFileName = installerFileName;
            result.ChecksumSha256 = checksum;
            result.ReleaseNotesUrl = releaseNotesUrl;
            result.Message = string.IsNullOrWhiteSpace(message) ? "A new mivoTor Free Core version is available." : message;
            // Both flags are decided here by comparing versions, unlike the pipe format, where the
            // server supplies them.
            result.IsUpdateAvailable = CompareVersions(AppConstants.AppVersion, latestVersion) < 0;
            result.IsUpdateRequired = CompareVersions(AppConstants.AppVersion, minimumVersion) < 0;
            return result;
        }

        private static VersionCheckResult ParseLegacyPipeResponse(VersionCheckResult result, string response)
        {
            // Expected fields are OK, latest, minimum, required flag, available flag, download
            // URL, message and an optional checksum. For example, "OK|2.0|1.5|0|1|U|" has seven
            // parts and an empty message.
            var parts = response.Split('|');
            if (parts.Length < 7)
            {
                result.ErrorMessage = "Invalid version response.";
                return result;
            }

            result.Success = true;
            result.LatestVersion = parts[1];
            result.MinimumVersion = parts[2];
            // Only the exact text "1" counts as true; any other value, such as "true", is false.
            result.IsUpdateRequired = parts[3] == "1";
            result.IsUpdateAvailable = parts[4] == "1";
            result.DownloadUrl = parts[5];
            result.Message = parts[6];

            if (parts.Length > 7)
                result.ChecksumSha256 = parts[7];

            // An empty message is replaced with a default text that depends on the required flag.
            if (string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = result.IsUpdateRequired
                    ? "This mivoTor Free version is no longer supported."
                    : "A new mivoTor Free version is available.";
            }

            return result;
        }

        private static string AppendQuery(string url, string query)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            // Uses '&' when the URL already has a query string and '?' otherwise.
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + query;
        }

        private static string ExtractJsonString(string json, string key)
        {
            // Same extraction as in VaProfileManager: the first matching string value anywhere in
            // the text, with only \/, \" and \\ unescaped.
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return "";
            var match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<value>(?:\\\\.|[^\\\"])*)\\\"",
                RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            return match.Groups["value"].Value
                .Replace("\\/", "/")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Trim();
        }

        private static int CompareVersions(string left, string right)
        {
            Version leftVersion;
            if (!Version.TryParse(NormalizeVersion(left), out leftVersion))
                leftVersion = new Version(0, 0, 0, 0);
            Version rightVersion;
            if (!Version.TryParse(NormalizeVersion(right), out rightVersion))
                rightVersion = new Version(0, 0, 0, 0);
            return leftVersion.CompareTo(rightVersion);
        }

        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "0.0.0.0";
            value = value.Trim();
            // Cuts off build metadata after '+' first and then a pre-release tag after '-', so
            // "1.2.3-beta+7" becomes "1.2.3".
            int plus = value.IndexOf('+');
            if (plus >= 0) value = value.Substring(0, plus);
            int dash = value.IndexOf('-');
            if (dash >= 0) value = value.Substring(0, dash);
            var parts = value.Split('.');
            var sb = new StringBuilder(value);
            for (int i = parts.Length; i < 4; i++)
                sb.Append(".0");
            return sb.ToString();
        }
    }
}
