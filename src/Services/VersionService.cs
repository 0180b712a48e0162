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

                return (convertToInt(latestVersion, currentVersion) - convertToInt(currentVersion, latestVersion));
            }
            catch(Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The dots are dropped, so "1.2.3" becomes 123. Each part is first padded with zeros to
        /// the width of the same part of the other version, and a part that only the other has
        /// counts as 0, so "1.1" against "1.0.10" becomes 1100 against 1010.
        /// </summary>
        static int convertToInt(string version, string other)
        {
            string[] parts = version.Split('.');
            string[] otherParts = other.Split('.');
            string digits = "";
            for (int i = 0; i < Math.Max(parts.Length, otherParts.Length); i++)
            {
                string part = i < parts.Length ? parts[i] : "0";
                digits += part.PadLeft(i < otherParts.Length ? otherParts[i].Length : 1, '0');
            }
            return Convert.ToInt32(digits);
        }
    }
}
