using System.Net;

namespace Renlerio.Common.Network
{
    /// <summary>
    /// Network helpers.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// The system's proxy server, authenticated with the given credentials.
        /// </summary>
        public static IWebProxy GetProxyServer(NetworkCredential credentials)
        {
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = credentials;
            return proxy;
        }
    }
}
