/*
 * Secondary proxy operations: license counts; WhoAmI for the current user or a user given by name
 * or systemuser id, with optional CrmWhoAmIFlags; the first aggregate value from FetchXML; and
 * conversion of a SimpleQuery to an untyped query object.
 */
using System;
using Renlerio.Common;
using Renlerio.MPC.Common.Integration.Query;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmServiceProxyHelper
    {
        LicenseInfo GetLicense();
        CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default);
        int RetrieveFirstAggregateValue(string fetchXml);
        object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query);
    }
}
