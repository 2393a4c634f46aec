namespace Renlerio.Common
{
    /// <summary>
    /// The CRM licences granted and available, and the number of Renlerio users.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// No licence limit applies.
        /// </summary>
        public static readonly LicenseInfo Unlimited = new LicenseInfo(int.MaxValue, 0, int.MaxValue);

        /// <summary>
        /// No licence could be found.
        /// </summary>
        public static readonly LicenseInfo Unlicensed = new LicenseInfo(0, 0, 0);

        public LicenseInfo(int grantedLicenseCount, int renlerioUserCount, int availableCount)
        {
            GrantedLicenseCount = grantedLicenseCount;
            RenlerioUserCount = renlerioUserCount;
            AvailableCount = availableCount;
        }

        public int GrantedLicenseCount { get; }
        public int RenlerioUserCount { get; }
        public int AvailableCount { get; }
    }
}
