/*
 * Abstract base for proxy helpers. It keeps the ICrmServiceProxy for subclasses and leaves every
 * helper operation abstract: the license lookup, three WhoAmI overloads (current user, user name
 * or user id), a FetchXML aggregate read and the conversion of a simple query.
 */
using System;
using Renlerio.Common;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.Query;

namespace Renlerio.MSCrm.Core
{
    public abstract class CrmServiceProxyHelperBase : ICrmServiceProxyHelper
    {
        protected CrmServiceProxyHelperBase(ICrmServiceProxy proxy)
        {
            Proxy = proxy;
        }

        protected ICrmServiceProxy Proxy { get; }

        public abstract LicenseInfo GetLicense();
        public abstract CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        public abstract CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        public abstract CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        public abstract int RetrieveFirstAggregateValue(string fetchXml);
        public abstract object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query);
    }
}
