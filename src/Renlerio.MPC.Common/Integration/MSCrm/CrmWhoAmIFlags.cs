using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// What a WhoAmI call reads besides the user record.
    /// </summary>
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
