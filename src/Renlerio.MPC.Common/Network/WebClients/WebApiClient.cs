/*
 * Sends plan requests to a Web API and reports every outcome through the plan's completion instead
 * of throwing. Execute waits for the strategy's one-time initialization, then runs sendAsync under
 * the configured Polly policy. Each attempt calls the strategy's hook for the plan, builds a fresh
 * request with createRequest, and sends it through one shared HttpClient and an optional
 * semaphore. The final response is checked against the plan's expected codes, then either handed
 * to the plan or turned into an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public class WebApiClient
    {
        private const string ExecutionPlanKey = "@@ExecutionPlan";

        private readonly WebApiClientOptions _options;
        private readonly IAuthenticationStrategy _strategy;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Caps concurrent HTTP sends across all plans of this client; null when ConcurrencyLimit
        /// is 0 or less.
        /// </summary>
        private readonly SemaphoreSlim _throttle;

        public WebApiClient(WebApiClientOptions options, IAuthenticationStrategy strategy)
        {
            _options = options;
            _strategy = strategy;
            _httpClient = new HttpClient(strategy.GetHttpClientHandler() ?? new HttpClientHandler());
            _throttle = options.ConcurrencyLimit > 0 ? new SemaphoreSlim(options.ConcurrencyLimit) : null;
        }

        /// <summary>
        /// Returns null when the strategy is not a T.
        /// </summary>
        public T GetStrategy<T>() where T : class
        {
            return _strategy as T;
        }

        public async Task Execute(ExecutionPlanBase plan, CancellationToken cancellationToken)
        {
            try
            {
                if (!await _strategy.AuthInitialization)
                    throw new InvalidOperationException("The authentication strategy failed to initialize.");

                // The Polly context is keyed by the plan's correlation id and carries the plan
                // itself under ExecutionPlanKey, for any code that is handed that context.
                var context = new Context(plan.CorrelationId.ToString("D")) { [ExecutionPlanKey] = plan };
                using (HttpResponseMessage response = await _options.Policy.ExecuteAsync((ctx, token) => sendAsync(plan, token), context, cancellationToken))
                {
                    if (plan.ExpectedCodes.Contains(response.StatusCode))
                    {
                        await plan.HandleResponseAsync(response);
                        // Completes the plan with its default result only if HandleResponseAsync
                        // left it unfinished, so a value the handler set is kept.
                        plan.TrySetDefaultResult();
                    }
                    else
                    {
                        string body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
                        // For example, a 404 whose body is 'x' becomes the message '404 (Not
                        // Found): x'.
                        plan.TrySetException(new HttpRequestException($"{(int)response.StatusCode} ({response.ReasonPhrase}): {body}"));
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token counts as canceled. Any other
                // OperationCanceledException, such as an HttpClient timeout, reaches the general
                // catch and faults the plan.
                plan.TrySetCanceled();
            }
            catch (Exception exception)
            {
                plan.TrySetException(exception);
            }
        }

        private async Task<HttpResponseMessage> sendAsync(ExecutionPlanBase plan, CancellationToken cancellationToken)
        {
            // Runs on every attempt, before the request is built, so headers the strategy adds are
            // present on each retry.
            await _strategy.OnExecuteAsync(plan);

            HttpResponseMessage response;
            using (HttpRequestMessage request = createRequest(plan))
            {
                if (_throttle != null)
                    await _throttle.WaitAsync(cancellationToken);
                try
                {
                    response = await _httpClient.SendAsync(request, cancellationToken);
                }
                finally
                {
                    _throttle?.Release();
                }
            }

            // The 401 response is still returned, so whether it is retried depends on the policy.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                await _strategy.OnUnauthorizedAsync();

            return response;
        }

        private HttpRequestMessage createRequest(ExecutionPlanBase plan)
        {
            // The plan's URI is resolved against RootApiUri again on each attempt.
            var request = new HttpRequestMessage(plan.Method, plan.Uri.Resolve(_options.RootApiUri));

            // A header added again (Authorization, on every attempt) replaces the earlier value.
            foreach (var header in plan.Headers.GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()))
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);

            if (plan.Content != null)
            {
                // A CrmEntity body uses the OData bind format from CrmEntityJson; any other object
                // goes through plain Newtonsoft serialization.
                string json = plan.Content is CrmEntity entity ? CrmEntityJson.Serialize(entity) : JsonConvert.SerializeObject(plan.Content);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            return request;
        }
    }
}
