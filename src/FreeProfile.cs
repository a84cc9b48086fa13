using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace EvneRio
{
    /// <summary>
    /// A saved login profile. The password is only kept protected for the current Windows user;
    /// ProtectedPassword is empty when no password is remembered.
    /// </summary>
    public class FreeProfile
    {
        public string Name { get; set; }

        public string CrewCenterUrl { get; set; }

        public string ServerType { get; set; }

        public string PilotId { get; set; }

        public string ProtectedPassword { get; set; }

        public string SimulatorConnectionType { get; set; }

        /// <summary>
        /// A blank password clears the stored one.
        /// </summary>
        public void SetPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                ProtectedPassword = "";
                return;
            }

            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            ProtectedPassword = Convert.ToBase64String(data);
        }

        /// <summary>
        /// Returns "" when no password is stored or it cannot be unprotected.
        /// </summary>
        public string GetPassword()
        {
            if (string.IsNullOrWhiteSpace(ProtectedPassword))
            {
                return "";
            }

            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return "";
            }
        }

        public VaProfile ToVaProfile()
        {
            VaProfile profile = VaProfile.CreateDefault();
            profile.CrewCenterUrl = CrewCenterUrl ?? "";
            profile.ServerType = string.IsNullOrWhiteSpace(ServerType) ? profile.ServerType : ServerType;
            profile.VaName = Name ?? "";
            return profile;
        }
    }

    /// <summary>
    /// Keeps the login profiles in one XML file in the application's data folder.
    /// </summary>
    public class FreeProfileStore
    {
        private static string FilePath
        {
            get { return Path.Combine(AppConstants.LegacyLocalDataRoot, "profiles.xml"); }
        }

        /// <summary>
        /// Returns an empty list when there is no file or it cannot be read.
        /// </summary>
        public List<FreeProfile> Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new List<FreeProfile>();
                }

                using (FileStream stream = File.OpenRead(FilePath))
                {
                    List<FreeProfile> profiles = new XmlSerializer(typeof(List<FreeProfile>)).Deserialize(stream) as List<FreeProfile>;
                    return profiles ?? new List<FreeProfile>();
                }
            }
            catch
            {
                return new List<FreeProfile>();
            }
        }

        public void Save(List<FreeProfile> profiles)
        {
            Directory.CreateDirectory(AppConstants.LegacyLocalDataRoot);
            using (FileStream stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(List<FreeProfile>)).Serialize(stream, profiles ?? new List<FreeProfile>());
            }
        }
    }
}
