using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Common;

namespace Pelvera.Windows.Profile_Manager
{
    /// <summary>
    /// Saved sign-in profiles (user, domain, password), kept encrypted in one file of the
    /// product's data folder. A profile is named "domain\user", or just "user" without a domain.
    /// </summary>
    public class ProfileManagerBase
    {
        public static string ProfilesFilePath
        {
            get { return Path.Combine(Product.CommonUserDataFolderPath, "Profiles.xml"); }
        }

        /// <summary>
        /// The saved profile names; with includeDefault the signed-in Windows account comes first.
        /// </summary>
        public static IEnumerable<string> GetProfiles(bool includeDefault)
        {
            List<string> names = LoadProfiles().Select(GetProfileName).ToList();
            if (includeDefault)
            {
                names.Insert(0, Environment.UserDomainName + "\\" + Environment.UserName);
            }
            return names;
        }

        /// <summary>
        /// The profile's credential; a profile without a stored password, or no such profile,
        /// gives the process's own credentials.
        /// </summary>
        public static ICredentials GetNetworkCredential(string profileName)
        {
            SerializedObject profile = FindProfile(profileName);
            if (profile == null || string.IsNullOrEmpty(profile.Password))
            {
                return CredentialCache.DefaultCredentials;
            }
            return new NetworkCredential(profile.UserName, profile.Password, profile.Domain);
        }

        /// <summary>
        /// Splits a profile name into user and domain; false for an empty name.
        /// </summary>
        public static bool GetUserAndDomainName(string profileName, out string userName, out string domainName)
        {
            userName = string.Empty;
            domainName = string.Empty;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return false;
            }
            SerializedObject profile = FindProfile(profileName);
            if (profile != null)
            {
                userName = profile.UserName;
                domainName = profile.Domain ?? string.Empty;
                return true;
            }
            int separator = profileName.IndexOf('\\');
            userName = profileName.Substring(separator + 1);
            domainName = separator > 0 ? profileName.Substring(0, separator) : string.Empty;
            return true;
        }

        /// <summary>
        /// Saves the password under the profile name ("domain\user" or "user"), replacing a
        /// profile of that name.
        /// </summary>
        public static void SaveProfile(string profileName, string password, int authentication)
        {
            string userName;
            string domainName;
            GetUserAndDomainName(profileName, out userName, out domainName);
            List<SerializedObject> profiles = LoadProfiles();
            profiles.RemoveAll(p => IsNamed(p, profileName));
            profiles.Add(new SerializedObject { Authentication = authentication, UserName = userName, Domain = domainName, Password = password });
            XmlSerializationManager<List<SerializedObject>>.SerializeSecured(profiles, ProfilesFilePath);
        }

        private static SerializedObject FindProfile(string profileName)
        {
            return LoadProfiles().FirstOrDefault(p => IsNamed(p, profileName));
        }

        /// <summary>
        /// A name without a domain may be written "\user".
        /// </summary>
        private static bool IsNamed(SerializedObject profile, string profileName)
        {
            return string.Equals(GetProfileName(profile), (profileName ?? string.Empty).Trim().TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase);
        }

        private static string GetProfileName(SerializedObject profile)
        {
            return string.IsNullOrEmpty(profile.Domain) ? profile.UserName : profile.Domain + "\\" + profile.UserName;
        }

        private static List<SerializedObject> LoadProfiles()
        {
            return XmlSerializationManager<List<SerializedObject>>.DeserializeSecured(ProfilesFilePath) ?? new List<SerializedObject>();
        }
    }
}
