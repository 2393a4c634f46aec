/*
 * Runs a record creation: a POST to the entity collection with the entity as body, where only 204
 * No Content counts as success. The new record's Guid is read from the OData-EntityId response
 * header and completes the plan.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Common.Utility;
    using MPC.Common.Network.WebClients;

    public sealed class CreateExecutionPlan : XrmExecutionPlanWithContent<CrmEntity, Guid>
    {
        public CreateExecutionPlan(CreateOptions options)
            : base(options)
        {
            this.ExpectedCodes = _creationResponseCodes;
        }

        public override Task HandleResponseAsync(HttpResponseMessage response)
        {
            // A 204 response has no body, so this header, which carries the created record's URI,
            // is the only place to learn the new Id.
            if (!response.Headers.Contains(Constants.ODataHeaderEntityId))
            {
                throw new InvalidOperationException($"The response does not contain an '{Constants.ODataHeaderEntityId}' header.");
            }

            string entityId = response.Headers.GetValues(Constants.ODataHeaderEntityId).FirstOrDefault();
            Guid? extractedGuid = RegExExt.ExtractGuid(entityId);

            if (!extractedGuid.HasValue)
            {
                throw new NullReferenceException($"A Guid could not be extracted from {entityId}");
            }

            this.PlanCompletion.SetResult(extractedGuid.Value);

            return this.PlanCompletion.Task;
        }

        private static FluentUri CreateQuery(string entityPluralName) => new FluentUri(entityPluralName);

        private static readonly HttpStatusCode[] _creationResponseCodes = {
            HttpStatusCode.NoContent // 204
        };
    }
}
