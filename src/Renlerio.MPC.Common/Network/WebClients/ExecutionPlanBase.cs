/*
 * Describes one HTTP call for WebApiClient: the method, a relative URI, a body object, extra
 * headers, the accepted status codes and a correlation id for each plan. It also declares the
 * abstract hooks through which the client completes the plan. The private protected constructor
 * means only derived types in this assembly can subclass it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public abstract class ExecutionPlanBase
    {
        private protected ExecutionPlanBase(HttpMethod method, FluentUri uri, object content)
        {
            Method = method;
            Uri = uri;
            Content = content;
        }

        public HttpMethod Method { get; }
        public FluentUri Uri { get; }
        public object Content { get; }
        public ICollection<(string Name, string Value)> Headers { get; } = new List<(string Name, string Value)>();
        public Guid CorrelationId { get; } = Guid.NewGuid();
        /// <summary>
        /// Empty by default, so a plan that never sets it has every response turned into an
        /// HttpRequestException by WebApiClient.
        /// </summary>
        public IEnumerable<HttpStatusCode> ExpectedCodes { get; protected set; } = new HttpStatusCode[0];

        /// <summary>
        /// WebApiClient disposes the response as soon as this returns, so an override must read the
        /// content before returning.
        /// </summary>
        public virtual Task HandleResponseAsync(HttpResponseMessage response)
        {
            TrySetDefaultResult();
            return Task.CompletedTask;
        }

        internal abstract bool TrySetDefaultResult();

        internal abstract bool TrySetException(Exception exception);

        internal abstract bool TrySetCanceled();
    }
}
