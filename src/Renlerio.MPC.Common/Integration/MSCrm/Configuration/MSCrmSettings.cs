/*
 * Static defaults for the two proxy kinds: the SDK settings use IndependentWriteRead and the API
 * settings use Eventual consistency.
 */
using Renlerio.MPC.Common.Network.WebClients;

namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    // The proxies read these settings when their types load.
    public static class MSCrmSettings
    {
        public static WebApiClientSettings SdkSettings { get; } = new WebApiClientSettings { ConsistencyModel = ConsistencyModel.IndependentWriteRead };

        public static WebApiClientSettings ApiSettings { get; } = new WebApiClientSettings { ConsistencyModel = ConsistencyModel.Eventual };

        /// <summary>
        /// A get-only property with an initializer, so it stays V70 for the life of the process.
        /// </summary>
        public static IntegratorMode Mode { get; } = IntegratorMode.V70;
    }
}
