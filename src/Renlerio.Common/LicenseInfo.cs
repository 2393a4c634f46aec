/*
 * Immutable license counts: licenses granted, users counted and licenses still available.
 */
namespace Renlerio.Common
{
    public class LicenseInfo
    {
        /// <summary>
        /// Unlimited grants int.MaxValue licenses, leaves int.MaxValue available and counts zero
        /// users.
        /// </summary>
        public static readonly LicenseInfo Unlimited = new LicenseInfo(int.MaxValue, 0, int.MaxValue);

        /// <summary>
        /// Unlicensed has every count at zero.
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
