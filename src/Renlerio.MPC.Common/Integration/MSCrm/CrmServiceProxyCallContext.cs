/*
 * Per-call options: a diagnostic logging level, and logging on error, which is on by default.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmServiceProxyCallContext
    {
        public int DiagnosticLoggingLevel { get; set; }
        public bool LogOnError { get; set; } = true;
    }
}
