/*
 * Gets OAuth access tokens for a user name and password through the Active Directory
 * authentication library and adds them as Bearer Authorization headers. AuthInitialization finds
 * the authority and resource from the API root URL and creates the authentication context. It must
 * complete before OnExecuteAsync runs, because that method uses both values. Tokens are kept in a
 * cache owned by this instance; OnUnauthorizedAsync clears it so the next request has to fetch a
 * new token.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Common.Threading;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using MPC.Common.Network.WebClients;

    public class FederatedUserAuthStrategy : IAuthenticationStrategy
    {
        public AsyncLazy<bool> AuthInitialization { get; }

        public FederatedUserAuthStrategy(NetworkCredential credential, WebApiClientOptions options, string renlerioIntegrationAppId)
        {
            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            if (string.IsNullOrEmpty(renlerioIntegrationAppId))
            {
                throw new ArgumentException(nameof(renlerioIntegrationAppId));
            }

            _renlerioIntegrationAppId = renlerioIntegrationAppId;

            _credential = credential.Password is null
                            ? new UserPasswordCredential(credential.UserName, credential.SecurePassword)
                            : new UserPasswordCredential(credential.UserName, credential.Password);

            this.AuthInitialization = new AsyncLazy<bool>(async () =>
            {
                // The resource URL is probed for its authentication challenge, which gives the
                // authority and the resource identifier used when tokens are requested.
                _authParams = await AuthenticationParameters.CreateFromResourceUrlAsync(options.RootApiUri);
                _authContext = new AuthenticationContext(_authParams.Authority, _tokenCache);

                return true;
            });
        }

        private readonly TokenCache _tokenCache = new TokenCache();

        private readonly UserPasswordCredential _credential;

        private readonly string _renlerioIntegrationAppId;

        private AuthenticationParameters _authParams;

        private AuthenticationContext _authContext;

        public HttpClientHandler? GetHttpClientHandler() => null;

        public async Task OnExecuteAsync(ExecutionPlanBase plan)
        {
            // Because the cache is shared across calls, repeated calls can reuse a still-valid
            // token instead of signing in each time.
            AuthenticationResult authResult = await _authContext.AcquireTokenAsync(_authParams.Resource, _renlerioIntegrationAppId, _credential);
            plan.Headers.Add(("Authorization", $"Bearer {authResult.AccessToken}"));
        }

        public Task OnUnauthorizedAsync()
        {
            _tokenCache.Clear();
            return Task.CompletedTask;
        }
    }
}
