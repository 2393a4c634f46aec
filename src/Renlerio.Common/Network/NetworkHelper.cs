/*
 * Returns the operating system's configured web proxy after setting the given credentials on it.
 */
using System.Net;

namespace Renlerio.Common.Network
{
    public static class NetworkHelper
    {
        public static IWebProxy GetProxyServer(NetworkCredential credentials)
        {
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = credentials;
            return proxy;
        }
    }
}
