using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// A proxy that can act on behalf of another CRM user.
    /// </summary>
    public interface ICrmServiceProxyCallerImpersonator
    {
        /// <summary>
        /// Replaces the OAuth token the proxy sends.
        /// </summary>
        void ApplyOAuthHeaderToken(string oAuthToken);

        void SetCallerId(Guid callerId);
        void RestoreCallerId();
    }
}
