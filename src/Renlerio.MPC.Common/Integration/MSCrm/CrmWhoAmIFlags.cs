/*
 * Bit flags combined with | to request extra user data from WhoAmI; GetUserRoles is an alias for
 * IncludeRolesInfo.
 */
using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    [Flags]
    public enum CrmWhoAmIFlags
    {
        Default = 0,
        IncludeAllUserInfo = 1,
        IncludeRolesInfo = 2,
        IncludeTeamsInfo = 4,
        IncludeUserSettings = 8,
        GetUserRoles = IncludeRolesInfo
    }
}
