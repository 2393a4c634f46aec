/*
 * Holds the HTTP method, header names and header values shared by the Web API execution plans.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System.Net.Http;

    internal static class Constants
    {
        /// <summary>
        /// Each read creates a new HttpMethod for PATCH, which upsert requests use.
        /// </summary>
        public static HttpMethod HttpMethodPatch => new HttpMethod("PATCH");

        public const string False = "false";

        public const string Any = "*";

        public const string ODataHeaderCallerId = "MSCRMCallerID";

        public const string ODataHeaderEntityId = "OData-EntityId";

        public const string ODataHeaderIfMatch = "If-Match";

        public const string ODataHeaderIfNoneMatch = "If-None-Match";

        public const string ODataHeaderSuppressDuplicateDetection = "MSCRM.SuppressDuplicateDetection";
    }
}
