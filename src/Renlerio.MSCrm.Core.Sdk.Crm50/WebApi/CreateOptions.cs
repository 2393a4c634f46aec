/*
 * Describes a create request: a POST to the entity's plural collection name, with the entity as
 * request content and an opt-in for server duplicate detection.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using MPC.Common.Network.WebClients;

    public sealed class CreateOptions : XrmExecutionOptions<CrmEntity>, IDuplicateDetectionOption
    {
        /// <inheritdoc />
        public bool EnableDuplicateDetection { get; set; }

        /// <inheritdoc />
        protected internal override HttpMethod Method => HttpMethod.Post;

        /// <inheritdoc />
        protected internal override FluentUri Uri => CreateCollectionUri(this.Content);

        public CreateOptions(CrmEntity entity)
        {
            // A null entity is rejected up front because both Uri and the request body read
            // Content.
            this.Content = entity ?? throw new ArgumentNullException(nameof(entity));
        }
    }
}
