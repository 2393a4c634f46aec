/*
 * Describes a CRM user: identity, access mode, organization, business unit, site, territory and
 * names are fixed at construction. Roles, teams and user settings are attached later through
 * setters. Until SetRoles or SetTeams runs, the Roles and Teams getters return empty sequences, so
 * callers can enumerate them without null checks. HasRoleInformation tells roles that were never
 * loaded apart from a loaded but empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renlerio.Common;
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmWhoAmI
    {
        /// <summary>
        /// One shared instance with empty ids, ReadWrite access, CrmEntityIdentifier.Null
        /// references and null names; because it is shared, setting its roles, teams or
        /// UserSettings changes it for every holder.
        /// </summary>
        public static readonly CrmWhoAmI Unspecified = new CrmWhoAmI(Guid.Empty, CrmAccessMode.ReadWrite, Guid.Empty, CrmEntityIdentifier.Null, false, CrmEntityIdentifier.Null, CrmEntityIdentifier.Null, null, null);

        private CrmRole[] _roles;
        private TypedSecurableId[] _teams;

        public CrmWhoAmI(Guid systemUserId, CrmAccessMode accessMode, Guid organizationId, CrmEntityIdentifier businessUnit, bool isDisabled, CrmEntityIdentifier site, CrmEntityIdentifier territory, string domainName, string fullName)
        {
            UserId = systemUserId;
            AccessMode = accessMode;
            OrganizationId = organizationId;
            BusinessUnit = businessUnit;
            IsDisabled = isDisabled;
            Site = site;
            Territory = territory;
            DomainName = domainName;
            FullName = fullName;
        }

        public Guid UserId { get; }
        public CrmAccessMode AccessMode { get; }
        public Guid OrganizationId { get; }
        public CrmEntityIdentifier BusinessUnit { get; }
        public bool IsDisabled { get; }
        public CrmEntityIdentifier Site { get; }
        public CrmEntityIdentifier Territory { get; }
        public string DomainName { get; }
        public string FullName { get; }

        /// <summary>
        /// Null until assigned; the only property settable after construction.
        /// </summary>
        public CrmUserSettings UserSettings { get; set; }

        /// <summary>
        /// True once SetRoles has run, even with an empty sequence.
        /// </summary>
        public bool HasRoleInformation => _roles != null;
        public IEnumerable<CrmRole> Roles => _roles ?? Enumerable.Empty<CrmRole>();
        public IEnumerable<TypedSecurableId> Teams => _teams ?? Enumerable.Empty<TypedSecurableId>();

        /// <summary>
        /// ToArray snapshots the sequence, so later changes to the source are not seen; a null
        /// argument throws.
        /// </summary>
        public void SetRoles(IEnumerable<CrmRole> roles)
        {
            _roles = roles.ToArray();
        }

        public void SetTeams(IEnumerable<TypedSecurableId> teams)
        {
            _teams = teams.ToArray();
        }

        /// <summary>
        /// Returns false when roles were never set, since Roles is then empty.
        /// </summary>
        public bool HasRole(Guid roleId)
        {
            return Roles.Any(role => role.RoleId == roleId);
        }

        #region Nested Classes

        public class CrmRole
        {
            public CrmRole(Guid roleId, Guid parentRootRoleId, string name)
            {
                RoleId = roleId;
                ParentRootRoleId = parentRootRoleId;
                Name = name;
            }

            public Guid RoleId { get; }
            public Guid ParentRootRoleId { get; }
            public string Name { get; }
        }

        /// <summary>
        /// Bundles the user's settings entity with the time zone and cultures passed in.
        /// </summary>
        public class CrmUserSettings
        {
            public CrmUserSettings(CrmEntity settings, TimeZoneInfo timeZone, CultureInfo culture, CultureInfo uiCulture)
            {
                Settings = settings;
                TimeZone = timeZone;
                Culture = culture;
                UICulture = uiCulture;
            }

            public CrmEntity Settings { get; }
            public TimeZoneInfo TimeZone { get; }
            public CultureInfo Culture { get; }
            public CultureInfo UICulture { get; }
        }

        #endregion
    }
}
