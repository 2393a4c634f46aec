using System;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public class FluentUri
    {
        private readonly string _relativeUri;

        public FluentUri(string relativeUri)
        {
            _relativeUri = relativeUri;
        }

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
