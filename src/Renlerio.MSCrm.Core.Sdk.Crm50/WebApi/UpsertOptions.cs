/*
 * Describes an upsert: a PATCH sent to the entity's own address (plural name plus Id in
 * parentheses) with the entity as content. It also carries a duplicate-detection opt-in and a
 * Restriction that UpsertExecutionPlan turns into a condition header.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using MPC.Common.Network.WebClients;

    public sealed class UpsertOptions : XrmExecutionOptions<CrmEntity>, IDuplicateDetectionOption
    {
        /// <inheritdoc />
        public bool EnableDuplicateDetection { get; set; }

        /// <inheritdoc cref="UpsertRestriction" />
        public UpsertRestriction Restriction { get; set; }

        /// <inheritdoc />
        protected internal override HttpMethod Method => Constants.HttpMethodPatch;

        /// <inheritdoc />
        protected internal override FluentUri Uri => CreateReferenceUri(this.Content);

        public UpsertOptions(CrmEntity entity)
        {
            this.Content = entity ?? throw new ArgumentNullException(nameof(entity));
        }
    }
}
