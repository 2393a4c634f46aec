/*
 * Describes a delete request: an HTTP DELETE sent to the record's address, which is the plural
 * entity name followed by the Id in parentheses, taken from a required entity identifier.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using MPC.Common.Network.WebClients;

    public sealed class DeleteOptions : XrmExecutionOptions
    {
        /// <inheritdoc />
        protected internal override HttpMethod Method => HttpMethod.Delete;

        /// <inheritdoc />
        protected internal override FluentUri Uri => CreateReferenceUri(_entityReference);

        public DeleteOptions(CrmEntityIdentifier entityReference)
        {
            _entityReference = entityReference ?? throw new ArgumentNullException(nameof(entityReference));
        }

        private readonly CrmEntityIdentifier _entityReference;
    }
}
