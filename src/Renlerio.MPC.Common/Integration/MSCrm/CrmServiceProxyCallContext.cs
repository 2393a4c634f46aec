namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// Per-call options of an <see cref="ICrmServiceProxy"/> call.
    /// </summary>
    public class CrmServiceProxyCallContext
    {
        public int DiagnosticLoggingLevel { get; set; }
        public bool LogOnError { get; set; } = true;
    }
}
