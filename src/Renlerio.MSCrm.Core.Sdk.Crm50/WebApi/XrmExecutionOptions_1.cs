/*
 * Adds a typed Content value that execution plans send as the request body.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    public abstract class XrmExecutionOptions<TContent> : XrmExecutionOptions
    {
        protected internal TContent Content { get; set; }
    }
}
