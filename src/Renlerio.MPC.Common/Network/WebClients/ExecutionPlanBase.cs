using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MPC.Common.Network.WebClients
{
    /// <summary>
    /// One Web API request run by a <see cref="WebApiClient"/>: its method, address, headers and content,
    /// the status codes it expects, and the completion its callers await.
    /// </summary>
    public abstract class ExecutionPlanBase
    {
        private protected ExecutionPlanBase(HttpMethod method, FluentUri uri, object content)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            Content = content;
        }

        public HttpMethod Method { get; }
        public FluentUri Uri { get; }
        public object Content { get; }
        public ICollection<(string Name, string Value)> Headers { get; } = new List<(string Name, string Value)>();
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public IEnumerable<HttpStatusCode> ExpectedCodes { get; protected set; } = new HttpStatusCode[0];

        /// <summary>
        /// Handles a response with one of the <see cref="ExpectedCodes"/>; by default it completes the plan.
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
