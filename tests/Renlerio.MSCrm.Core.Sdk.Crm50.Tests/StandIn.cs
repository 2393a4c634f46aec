using System;
using CrmStandIn;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MSCrm.Core.Sdk.Crm50;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// The stand-in CRM organization (stubs/CrmStandIn), started once for the tests that connect to it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Sets the shared static SDK and API limits before anything reaches a proxy, then starts
        /// the one organization that every test class in the collection uses.
        /// </summary>
        public StandIn()
        {
            // Short retries, one SDK call at a time, and a circuit breaker that the retry tests don't open; read when the proxy types load.
            MSCrmSettings.SdkSettings.RetryLimit = 1;
            MSCrmSettings.SdkSettings.ConcurrencyLimit = 1;
            MSCrmSettings.SdkSettings.RetryDelayScale = 1;
            MSCrmSettings.ApiSettings.RetryLimit = 2;
            MSCrmSettings.ApiSettings.RetryDelayScale = 1;
            MSCrmSettings.ApiSettings.ServiceDownThroughput = 1000;
            Organization = CrmOrganization.Start();
        }

        public CrmOrganization Organization { get; }

        public CrmIdentifier NewIdentifier()
        {
            return new CrmIdentifier
            {
                CrmVersion = MSCrmVersion.v90,
                OAuthHeader = "Bearer " + Organization.Token,
                CrmServiceUrl = Organization.OrganizationServiceUrl,
                CrmWebUrl = new Uri(new Uri(Organization.WebApiUrl), "/").AbsoluteUri,
                CrmWebApiUrl = Organization.WebApiUrl
            };
        }

        public ICrmServiceProxy Connect()
        {
            return new CrmServiceProxyImpl(NewIdentifier(), null, new ExplicitUserMode(Organization.UserId));
        }

        public void Dispose()
        {
            Organization.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked with this name share one StandIn, and xUnit runs them one after another,
    /// so static settings and the token can be changed in a test and restored in its finally.
    /// </summary>
    [CollectionDefinition(Name)]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
        public const string Name = "stand-in";
    }
}
