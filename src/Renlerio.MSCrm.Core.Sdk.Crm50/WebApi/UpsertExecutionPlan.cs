/*
 * Runs an upsert from UpsertOptions, where only 204 counts as success. Restriction can add a
 * condition header, and any value other than the two handled adds none, which gives a plain
 * create-or-update.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System.Net;
    using MPC.Common.Network.WebClients;

    public sealed class UpsertExecutionPlan : XrmExecutionPlanWithContent<CrmEntity>
    {
        public UpsertExecutionPlan(UpsertOptions options)
            : base(options)
        {
            this.ExpectedCodes = _updateResponseCodes;

            switch (options.Restriction)
            {
                // If-Match: * matches only an existing record, so a missing record is not created.
                case UpsertRestriction.PreventCreate:
                {
                    this.Headers.Add((Constants.ODataHeaderIfMatch, Constants.Any));

                    break;
                }

                // If-None-Match: * matches only when no record exists, so an existing record is
                // not overwritten.
                case UpsertRestriction.PreventUpdate:
                {
                    this.Headers.Add((Constants.ODataHeaderIfNoneMatch, Constants.Any));

                    break;
                }
            }
        }

        private static readonly HttpStatusCode[] _updateResponseCodes = {
            HttpStatusCode.NoContent // 204
        };
    }
}
