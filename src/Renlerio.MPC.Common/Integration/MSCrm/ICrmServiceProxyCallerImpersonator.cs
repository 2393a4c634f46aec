/*
 * Lets a caller swap the OAuth token and set, then later restore, the caller id.
 */
using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmServiceProxyCallerImpersonator
    {
        void ApplyOAuthHeaderToken(string oAuthToken);

        void SetCallerId(Guid callerId);
        void RestoreCallerId();
    }
}
