/*
 * Gathers fixed product strings and derives runtime values from them and from
 * VaProfileManager.Current. AppVersion is resolved once and cached. The sources are tried in
 * order: a version file in the application folder, then the executing assembly's version metadata,
 * then the ProductVersion constant. Every candidate is reduced to dotted digits by
 * NormalizeVersion. LocalIdentity turns the profile's Distribution, or its CrewCenterUrl when that
 * is blank, into a path-safe segment that names both the per-profile data folder and the
 * application mutex. The Server and license properties pass through to the current profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EvneRio
{
    public static class AppConstants
    {
        /// <summary>
        /// ProductName is also returned by AppName, which names the folder under ApplicationData,
        /// so changing it moves both LocalDataRoot and LegacyLocalDataRoot.
        /// </summary>
        public const string ProductName = "mivoTor Free";
        public const string DisplayProductName = "mivoTor Free";
        public const string ClientName = "mivoTor.Free";
        public const string Edition = "Free";

        /// <summary>
        /// Last fallback of ResolveRuntimeVersion, used only when neither the version file nor the
        /// assembly metadata yields a parseable version.
        /// </summary>
        public const string ProductVersion = "1.0.1";

        /// <summary>
        /// Null until the first AppVersion read; afterwards holds the resolved version string.
        /// </summary>
        private static string cachedAppVersion;

        public static string AppVersion
        {
            get
            {
                // ResolveRuntimeVersion falls back to the non-empty ProductVersion constant, so in
                // practice the resolution runs once and every later read returns the cached value.
                if (!string.IsNullOrWhiteSpace(cachedAppVersion))
                {
                    return cachedAppVersion;
                }

                cachedAppVersion = ResolveRuntimeVersion();
                return cachedAppVersion;
            }
        }

        public const string AppInstallerMutexName = "mivoTorFreeAppMutex";

        public static string AppMutexName
        {
            // Appends the local identity, so each identity gets its own name: with identity
            // "my_va" the result is AppInstallerMutexName followed by ".my_va".
            get { return AppInstallerMutexName + "." + LocalIdentity; }
        }

        public static string LocalIdentity
        {
            get
            {
                // Distribution wins when it has any non-blank text; CrewCenterUrl is used
                // otherwise. If both are blank, MakeSafeIdentitySegment returns "default".
                string identity = Distribution;

                if (string.IsNullOrWhiteSpace(identity))
                {
                    identity = CrewCenterUrl;
                }

                return MakeSafeIdentitySegment(identity);
            }
        }

        public static string LocalDataRoot
        {
            get
            {
                // Layout is ApplicationData, then AppName, then "Profiles", then the identity
                // segment. LegacyLocalDataRoot below is the same path without the last two parts.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppName,
                    "Profiles",
                    LocalIdentity);
            }
        }

        public static string LegacyLocalDataRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppName);
            }
        }

        public const string MivoTorWebsiteUrl = "https://mivotor.com";

        public const string DefaultUpdateChannel = "stable";
        public const string DefaultMivoTorVersionUrl = "https://mivotor.com/free/update.json";

        /// <summary>
        /// A blank channel means the default channel. Case and surrounding spaces are ignored, so "
        /// Stable " maps to the default URL. Any other name, such as " Beta ", becomes "beta" with
        /// ".json" appended under the same base path.
        /// </summary>
        public static string BuildUpdateChannelUrl(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = DefaultUpdateChannel;
            }

            channel = channel.Trim().ToLowerInvariant();

            if (channel == DefaultUpdateChannel)
            {
                return DefaultMivoTorVersionUrl;
            }

            return "https://mivotor.com/free/" + channel + ".json";
        }

        /// <summary>
        /// Each step returns an empty string on failure, so a non-blank result from an earlier
        /// source stops the search.
        /// </summary>
        private static string ResolveRuntimeVersion()
        {
            string localFileVersion = ReadVersionFromLocalFile();
            if (!string.IsNullOrWhiteSpace(localFileVersion))
            {
                return localFileVersion;
            }

            string assemblyVersion = ReadVersionFromAssembly();
            if (!string.IsNullOrWhiteSpace(assemblyVersion))
            {
                return assemblyVersion;
            }

            return ProductVersion;
        }

        private static string ReadVersionFromLocalFile()
        {
            try
            {
                // BaseDirectory is preferred; the executing assembly's folder is used only when it
                // is blank.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrWhiteSpace(baseDir))
                {
                    baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                if (string.IsNullOrWhiteSpace(baseDir))
                {
                    return "";
                }

                string filePath = Path.Combine(baseDir, "mivotor_version.json");
                if (!File.Exists(filePath))
                {
                    return "";
                }

                string json = File.ReadAllText(filePath);
                // "version" takes precedence; "appVersion" is read only when "version" is missing,
                // blank or not a string value.
                string version = ExtractJsonString(json, "version");
                if (string.IsNullOrWhiteSpace(version))
                {
                    version = ExtractJsonString(json, "appVersion");
                }

                return NormalizeVersion(version);
            }
            catch
            {
                // Any I/O or parse error yields an empty string, so the caller moves on to the
                // assembly metadata.
                return "";
            }
        }

        private static string ReadVersionFromAssembly()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                // Version metadata is tried in order: informational version attribute, file
                // ProductVersion, FileVersion, then the assembly name's Version.
                object[] attributes = assembly.GetCustomAttributes(
                    typeof(AssemblyInformationalVersionAttribute),
                    false);

                if (attributes != null && attributes.Length > 0)
                {
                    AssemblyInformationalVersionAttribute informational =
                        attributes[0] as AssemblyInformationalVersionAttribute;

                    // A non-blank informational version is returned through NormalizeVersion even
                    // if that gives an empty string. In that case the later metadata is not tried
                    // and ResolveRuntimeVersion falls back to ProductVersion.
                    if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                    {
                        return NormalizeVersion(informational.InformationalVersion);
                    }
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);

                if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                {
                    return NormalizeVersion(info.ProductVersion);
                }

                if (!string.IsNullOrWhiteSpace(info.FileVersion))
                {
                    return NormalizeVersion(info.FileVersion);
                }

                Version version = assembly.GetName().Version;
                if (version != null)
                {
                    return NormalizeVersion(version.ToString());
                }
            }
            catch
            {
            }

            return "";
        }

        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
            {
                return "";
            }

            // Finds the first "key": "value" pair anywhere in the text, with the key matched
            // case-insensitively and nesting ignored. Only quoted string values match, so a
            // numeric value such as "version": 2 yields an empty result. Backslash escapes inside
            // the value are allowed.
            Match match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<value>(?:\\\\.|[^\\\"])*)\\\"",
                RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return "";
            }

            // Only the escapes \/, \" and \\ are turned back into their characters; other escapes
            // stay as written.
            return match.Groups["value"].Value
                .Replace("\\/", "/")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Trim();
        }

        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Trim();

            int plusIndex = value.IndexOf('+');
            if (plusIndex >= 0)
            {
                value = value.Substring(0, plusIndex);
            }

            int dashIndex = value.IndexOf('-');
            if (dashIndex >= 0)
            {
                value = value.Substring(0, dashIndex);
            }

            Match match = Regex.Match(value, @"\d+(?:\.\d+){1,3}");
            if (!match.Success)
            {
                return "";
            }

            string normalized = match.Value;

            if (normalized.Split('.').Length == 4 && normalized.EndsWith(".0"))
            {
                normalized = normalized.Substring(0, normalized.Length - 2);
            }

            return normalized;
        }

        public static string AppName
        {
            get { return ProductName; }
        }

        /// <summary>
        /// Lower-cases the value and keeps only letters, digits, '-', '_' and '.'. For example, "
        /// My_VA.Ops! " becomes "my_va.ops". char.IsLetterOrDigit also accepts non-ASCII letters,
        /// so these are kept as well.
        /// </summary>
        public static string MakeSafeIdentitySegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "default";
            }

            value = value.Trim().ToLowerInvariant();

            string result = "";

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                {
                    result += c;
                }
            }

            // Trims leading and trailing separators, so "..." first reduces to "" and then falls
            // back to "default".
            result = result.Trim('.', '-', '_');

            if (string.IsNullOrWhiteSpace(result))
            {
                return "default";
            }

            return result;
        }

        public static string ServerLoginUrl
        {
            // Each of these properties reads VaProfileManager.Current on every access; nothing is
            // cached in this class.
            get { return VaProfileManager.Current.LoginUrl; }
        }

        public static string ServerGetBidUrl
        {
            get { return VaProfileManager.Current.GetBidUrl; }
        }

        public static string ServerSubmitUrl
        {
            get { return VaProfileManager.Current.SubmitLogUrl; }
        }

        public static string ServerPositionUrl
        {
            get { return VaProfileManager.Current.PositionUrl; }
        }

        public static string ServerVersionUrl
        {
            get { return VaProfileManager.Current.MivoTorUpdateUrl; }
        }

        public static string ServerToken
        {
            get { return VaProfileManager.Current.ClientToken; }
        }

        public static string MainWebsiteUrl
        {
            get { return VaProfileManager.Current.WebsiteUrl; }
        }

        public static string CrewCenterUrl
        {
            get { return VaProfileManager.Current.CrewCenterUrl; }
        }

        public static string VaName
        {
            get { return VaProfileManager.Current.VaName; }
        }

        public static string VaShortName
        {
            get { return VaProfileManager.Current.ShortName; }
        }

        public static string Distribution
        {
            get { return VaProfileManager.Current.Distribution; }
        }

        public static string UpdateChannel
        {
            get { return VaProfileManager.Current.UpdateChannel; }
        }

        public const string DefaultLicenseVerifyUrl = "https://mivotor.com/api/licenses/verify.php";

        public static string LicenseKey
        {
            get { return VaProfileManager.Current.LicenseKey; }
        }

        public static string LicenseVerifyUrl
        {
            get { return VaProfileManager.Current.LicenseVerifyUrl; }
        }
    }
}
