using System;

namespace Renlerio.MPC.Common.Network.WebClients
{
    /// <summary>
    /// A Web API address relative to the root API uri of a <see cref="WebApiClient"/>.
    /// </summary>
    public class FluentUri
    {
        private readonly string _relativeUri;

        public FluentUri(string relativeUri)
        {
            _relativeUri = relativeUri ?? throw new ArgumentNullException(nameof(relativeUri));
        }

        /// <summary>
        /// The absolute address below <paramref name="rootUri"/>.
        /// </summary>
        internal Uri Resolve(Uri rootUri)
        {
            if (!rootUri.AbsoluteUri.EndsWith("/"))
                rootUri = new Uri(rootUri.AbsoluteUri + "/");
            return new Uri(rootUri, _relativeUri);
        }

        public override string ToString()
        {
            return _relativeUri;
        }
    }
}
