using System;
using Plugin.LatestVersion;
using System.Threading.Tasks;

namespace IXVANIA.Services
{
    public static class VersionService
    {
        /// <summary>
        /// A positive result means the store is newer. Any failure yields 0.
        /// </summary>
        public async static Task<int> GetVersionDifference()
        {
            try
            {
                string currentVersion = CrossLatestVersion.Current.InstalledVersionNumber;
                var latestVersion = await CrossLatestVersion.Current.GetLatestVersionNumber();

                return (convertToInt(latestVersion) - convertToInt(currentVersion));
            }
            catch(Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The dots are dropped, so "1.2.3" becomes 123. Versions with different part lengths
        /// compare by this integer.
        /// </summary>
        static int convertToInt(string version)
        {
            if (version.Contains("."))
            {
                version = version.Replace(".", "");
            }
            return Convert.ToInt32(version);
        }
    }
}
