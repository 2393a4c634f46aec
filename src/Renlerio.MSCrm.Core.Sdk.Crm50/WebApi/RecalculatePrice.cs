/*
 * Calls the RecalculatePrice Web API action. The target record is turned into a small
 * data-contract body holding its logical name and Id, posted to the relative RecalculatePrice
 * address, and only 204 No Content counts as success.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using System.Net;
    using System.Runtime.Serialization;

    /// <summary>
    /// The DataMember names entityLogicalName and entityId become the member names in the
    /// serialised request body.
    /// </summary>
    [DataContract]
    public class ApiEntityIdentifier
    {
        [DataMember(Name = "entityLogicalName")]
        public string EntityLocalName { get; set; }

        [DataMember(Name = "entityId")]
        public string EntityId { get; set; }

        public static ApiEntityIdentifier FromCrmEntityIdentifier(CrmEntityIdentifier entityReference)
        {
            // The Id uses the "D" format, which is 32 hex digits in five hyphen-separated groups
            // with no braces.
            return new ApiEntityIdentifier
            {
                EntityLocalName = entityReference.LogicalName.Value,
                EntityId = entityReference.Id.ToString("D")
            };
        }
    }

    public sealed class RecalculatePriceExecutionPlan : XrmExecutionPlanWithContent<ApiEntityIdentifier>
    {
        public RecalculatePriceExecutionPlan(RecalculatePriceOptions options)
            : base(options)
        {
            this.ExpectedCodes = _recalculatePriceResponseCodes;
        }

        private static readonly HttpStatusCode[] _recalculatePriceResponseCodes = {
            HttpStatusCode.NoContent // 204
        };
    }

    public sealed class RecalculatePriceOptions : XrmExecutionOptions<ApiEntityIdentifier>
    {
        /// <inheritdoc />
        protected internal override HttpMethod Method => HttpMethod.Post;

        /// <inheritdoc />
        protected internal override Renlerio.MPC.Common.Network.WebClients.FluentUri Uri => new Renlerio.MPC.Common.Network.WebClients.FluentUri("RecalculatePrice");

        /// <summary>
        /// A CrmEntityIdentifier is converted first and then passes through the other constructor's
        /// null check.
        /// </summary>
        public RecalculatePriceOptions(CrmEntityIdentifier entityReference)
            : this(ApiEntityIdentifier.FromCrmEntityIdentifier(entityReference))
        { }

        public RecalculatePriceOptions(ApiEntityIdentifier entityReference)
        {
            this.Content = entityReference ?? throw new ArgumentNullException(nameof(entityReference));
        }
    }
}
