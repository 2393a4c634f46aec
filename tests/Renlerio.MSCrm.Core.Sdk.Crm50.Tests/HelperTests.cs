using System;
using Microsoft.Xrm.Sdk;
using Renlerio.Common;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// CrmServiceProxyHelper, reached as the proxy's Helper.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class HelperTests
    {
        private readonly StandIn _standIn;
        private readonly ICrmServiceProxy _proxy;

        public HelperTests(StandIn standIn)
        {
            _standIn = standIn;
            _proxy = standIn.Connect();
        }

        [Fact]
        public void WhoAmIReadsTheUserWithRolesAndSettings()
        {
            var organization = _standIn.Organization;
            var roleId = organization.Add(new Entity("role") { ["name"] = "Salesperson" });
            // This grants the role through the link table, so HasRole can only see it when roles
            // are requested.
            organization.Add(new Entity("systemuserroles") { ["systemuserid"] = organization.UserId, ["roleid"] = roleId });

            var user = _proxy.Helper.WhoAmI(organization.UserId, CrmWhoAmIFlags.IncludeAllUserInfo | CrmWhoAmIFlags.IncludeRolesInfo | CrmWhoAmIFlags.IncludeUserSettings);

            Assert.Equal(organization.UserId, user.UserId);
            Assert.Equal(organization.OrganizationId, user.OrganizationId);
            Assert.Equal(organization.BusinessUnitId, user.BusinessUnit.Id);
            Assert.Equal(organization.DomainName, user.DomainName);
            Assert.Equal(CrmAccessMode.ReadWrite, user.AccessMode);
            Assert.False(user.IsDisabled);
            Assert.False(user.Site.HasId);
            Assert.True(user.HasRole(roleId));
            Assert.Equal(1033, user.UserSettings.Culture.LCID);
            Assert.Equal(1033, user.UserSettings.UICulture.LCID);
            // The time zone is checked against the first stored timezonedefinition rather than a
            // fixed name.
            var zoneName = organization.All("timezonedefinition")[0]["standardname"];
            Assert.Equal(zoneName, user.UserSettings.TimeZone.StandardName);
        }

        [Fact]
        public void WhoAmIFindsUsersByDomainNameOrTheProxy()
        {
            var byName = _proxy.Helper.WhoAmI(_standIn.Organization.DomainName);
            Assert.Equal(_standIn.Organization.UserId, byName.UserId);
            // A lookup by domain name without flags fills only the ids. DomainName, roles and
            // settings stay unset.
            Assert.Null(byName.DomainName);
            Assert.False(byName.HasRoleInformation);
            Assert.Null(byName.UserSettings);

            Assert.Equal(_proxy.UserId, _proxy.Helper.WhoAmI().UserId);
            // An unknown user yields the shared Unspecified instance, not null, hence the identity
            // check.
            Assert.Same(CrmWhoAmI.Unspecified, _proxy.Helper.WhoAmI("nobody"));
            Assert.Same(CrmWhoAmI.Unspecified, _proxy.Helper.WhoAmI(Guid.NewGuid()));
        }

        [Fact]
        public void GetLicenseStaysUnlicensedWhenTheLicenceServiceRefuses()
        {
            Assert.Same(LicenseInfo.Unlicensed, _proxy.Helper.GetLicense());
            // Every property of MSCrmSettings must be read-only.
            Assert.All(typeof(MSCrmSettings).GetProperties(), setting => Assert.False(setting.CanWrite));
        }

        [Fact]
        public void RetrieveFirstAggregateValueCounts()
        {
            // A unique tag keeps the count to rows made by this test, since the organization is
            // shared across the collection.
            var tag = Guid.NewGuid().ToString("N");
            for (var i = 0; i < 3; i++)
                _standIn.Organization.Add(new Entity("account") { ["name"] = tag });

            var fetch = $"<fetch aggregate='true'><entity name='account'><attribute name='accountid' alias='account_count' aggregate='count'/><filter><condition attribute='name' operator='eq' value='{tag}'/></filter></entity></fetch>";
            Assert.Equal(3, _proxy.Helper.RetrieveFirstAggregateValue(fetch));
        }
    }
}
