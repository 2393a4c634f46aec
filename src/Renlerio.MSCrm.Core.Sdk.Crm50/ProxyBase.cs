/*
 * Builds authenticated WCF proxies for the CRM discovery and organization services, plus a web
 * proxy client that carries an OAuth token. The discovery and organization methods derive a
 * service URI and ask ServiceConfigurationFactory for the endpoint's authentication type.
 * getCredentials then builds matching credentials, and getProxy uses both to construct the proxy
 * type by reflection. For Live ID endpoints, getCredentials also pulls device credentials through
 * DeviceRegistration, which can register a device on first use. The default web proxy and the
 * certificate callback set here both act process-wide.
 */
using System;
using System.Net;
using System.ServiceModel.Description;
using Renlerio.Common.Network;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    public abstract class ProxyBase
    {
        protected DiscoveryServiceProxy GetDiscoveryServiceProxy(Uri serviceUri, NetworkCredential serviceCredentials, NetworkCredential proxyCredentials)
        {
            // Changes the proxy for all later web requests in the process, not just for this call,
            // and it stays set after return.
            if (proxyCredentials != null) WebRequest.DefaultWebProxy = NetworkHelper.GetProxyServer(proxyCredentials);

            string discoveryServiceURL;
            var authMode = CrmIdentifier.GetCrmAuthMode(serviceUri.AbsoluteUri);
            // When GetCrmAuthMode doesn't recognise the URI, the discovery path is appended by
            // hand. A URL ending in "/XRMServices" gets "/2011/Discovery.svc", one ending in
            // "/Discovery.svc" is kept as is, and any other gets
            // "/XRMServices/2011/Discovery.svc".
            if (authMode == MSCrmAuthMode.Unknown)
            {
                var serviceEndpointPath = StringExt.EndsWith(serviceUri.AbsoluteUri, @"/XRMServices") ? @"/2011/Discovery.svc" : StringExt.EndsWith(serviceUri.AbsoluteUri, @"/Discovery.svc") ? String.Empty : @"/XRMServices/2011/Discovery.svc";
                discoveryServiceURL = serviceUri.AbsoluteUri.TrimSlash() + serviceEndpointPath;
            }
            else
            {
                discoveryServiceURL = CrmIdentifier.GetDefaultDiscoveryUrl(MSCrmVersion.Unknown, serviceUri.AbsoluteUri);
            }

            var discoveryUri = new Uri(discoveryServiceURL);
            // The endpoint configuration supplies the authentication type, which decides how
            // credentials are built and how the proxy is constructed.
            var serviceConfiguration = ServiceConfigurationFactory.CreateManagement<IDiscoveryService>(discoveryUri);

            var endpointType = serviceConfiguration.AuthenticationType;
            var authCredentials = getCredentials(endpointType, serviceCredentials);
            return getProxy<IDiscoveryService, DiscoveryServiceProxy>(serviceConfiguration, authCredentials);
        }

        protected OrganizationServiceProxy GetOrganizationServiceProxy(ICrmIdentifier crmIdentifier, NetworkCredential serviceCredentials)
        {
            if (crmIdentifier.ProxyServerCredentials != null) WebRequest.DefaultWebProxy = NetworkHelper.GetProxyServer(crmIdentifier.ProxyServerCredentials);

            var serviceUri = new Uri(crmIdentifier.CrmServiceUrl);
            var serviceConfiguration = ServiceConfigurationFactory.CreateManagement<IOrganizationService>(serviceUri);
            var endpointType = serviceConfiguration.AuthenticationType;
            // Credentials passed explicitly take precedence over those stored on the identifier.
            var authCredentials = getCredentials(endpointType, serviceCredentials ?? crmIdentifier.CrmServiceCredentials);
            return getProxy<IOrganizationService, OrganizationServiceProxy>(serviceConfiguration, authCredentials);
        }

        protected OrganizationWebProxyClient GetOrganizationWebProxy(ICrmIdentifier crmIdentifier)
        {
            // "/web" is appended with no separator check, so a CrmServiceUrl ending in a slash
            // gives a double slash.
            var webProxyUri = new Uri(crmIdentifier.CrmServiceUrl + "/web");
            var proxy = new OrganizationWebProxyClient(webProxyUri, false);

            // Replace removes every "Bearer " occurrence, so "Bearer abc" becomes "abc". A null
            // OAuthHeader throws here.
            proxy.HeaderToken = crmIdentifier.OAuthHeader.Replace("Bearer ", "");
            Log.WriteDiagIf(2, "OAuth: Proxy token set.");

            var asm = System.Reflection.Assembly.GetAssembly(typeof(OrganizationWebProxyClient));
            var endpointVersion = asm.GetName().Version;
            // Reports the version of the loaded SDK assembly as the client version.
            proxy.SdkClientVersion = endpointVersion.ToString();

            return proxy;
        }

        /// <summary>
        /// serviceCredentials must be non-null for Live ID and the user-name endpoint types, whose
        /// user name and password are read directly. For None and Active Directory, it is passed on
        /// as is.
        /// </summary>
        AuthenticationCredentials getCredentials(AuthenticationProviderType endpointType, NetworkCredential serviceCredentials)
        {
            var authCredentials = new AuthenticationCredentials();
            switch (endpointType)
            {
                case AuthenticationProviderType.None:
                case AuthenticationProviderType.ActiveDirectory:
                    authCredentials.ClientCredentials.Windows.ClientCredential = serviceCredentials;
                    break;
                case AuthenticationProviderType.LiveId:
                    authCredentials.ClientCredentials.UserName.UserName = serviceCredentials.UserName;
                    authCredentials.ClientCredentials.UserName.Password = serviceCredentials.Password;
                    authCredentials.SupportingCredentials = new AuthenticationCredentials { ClientCredentials = getDeviceCreds() };
                    break;
                case AuthenticationProviderType.OnlineFederation:
                // OnlineFederation and any other type use only the user name and password.
                default:
                    authCredentials.ClientCredentials.UserName.UserName = serviceCredentials.UserName;
                    authCredentials.ClientCredentials.UserName.Password = serviceCredentials.Password;
                    break;
            }
            return authCredentials;
        }

        TProxy getProxy<TService, TProxy>(IServiceManagement<TService> serviceManagement, AuthenticationCredentials authCredentials)
            where TService : class
            where TProxy : ServiceProxy<TService>
        {
            Log.WriteDiagIf(1, () => $"CRM proxy creation.\r\nService type:        {typeof(TService).FullName}\r\nAuthentication type: {serviceManagement.AuthenticationType}");

            // The callback accepts a server certificate only when there are no SSL policy errors.
            // It is attached while the proxy is created and removed in finally, even if
            // authentication throws.
            System.Net.Security.RemoteCertificateValidationCallback callback = (sender, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += callback;
            try
            {
                TProxy proxy;
                var proxyType = typeof(TProxy);
                switch (serviceManagement.AuthenticationType)
                {
                    case AuthenticationProviderType.None:
                    case AuthenticationProviderType.ActiveDirectory:
                        // The constructor is found by its exact parameter types. If it is missing,
                        // ?. yields null, and that null is logged and returned rather than thrown.
                        proxy = (TProxy)proxyType.GetConstructor(new[] { typeof(IServiceManagement<TService>), typeof(ClientCredentials) })?.Invoke(new object[] { serviceManagement, authCredentials.ClientCredentials });
                        break;
                    default:
                        // All other types authenticate first and build the proxy from the returned
                        // security token.
                        var responseToken = serviceManagement.Authenticate(authCredentials);
                        var token = responseToken.SecurityTokenResponse;
                        proxy = (TProxy)proxyType.GetConstructor(new[] { typeof(IServiceManagement<TService>), typeof(SecurityTokenResponse) })?.Invoke(new object[] { serviceManagement, token });
                        break;
                }

                if (null == proxy) Log.WriteError("Unable to resolve .ctor; " + serviceManagement.AuthenticationType);
                return proxy;
            }
            finally
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback -= callback;
            }
        }

        ClientCredentials getDeviceCreds()
        {
            // Reads the stored device record, creating it on first use. Failures propagate after
            // being logged there.
            var deviceInfo = DeviceRegistration.GetRegistrationInformation();
            var deviceCreds = new ClientCredentials();
            deviceCreds.UserName.UserName = deviceInfo.Id;
            deviceCreds.UserName.Password = deviceInfo.Password;
            return deviceCreds;
        }
    }
}
