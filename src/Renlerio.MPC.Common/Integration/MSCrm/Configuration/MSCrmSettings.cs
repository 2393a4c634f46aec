using Renlerio.MPC.Common.Network.WebClients;

namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    /// <summary>
    /// The settings of the CRM integration.  The proxies read them when their types load.
    /// </summary>
    public static class MSCrmSettings
    {
        /// <summary>
        /// Settings of the SOAP (SDK) service proxy.
        /// </summary>
        public static WebApiClientSettings SdkSettings { get; } = new WebApiClientSettings { ConsistencyModel = ConsistencyModel.IndependentWriteRead };

        /// <summary>
        /// Settings of the Web API proxy.
        /// </summary>
        public static WebApiClientSettings ApiSettings { get; } = new WebApiClientSettings { ConsistencyModel = ConsistencyModel.Eventual };

        public static IntegratorMode Mode { get; } = IntegratorMode.V70;
    }
}
