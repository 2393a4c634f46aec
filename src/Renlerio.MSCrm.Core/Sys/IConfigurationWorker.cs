/*
 * Reads and writes a configuration text attached to a record, named by entity name and id, through
 * a given ICrmServiceProxy. The reads return the header data, the text, or both, with
 * GetConfigurationEx passing the header back through an out parameter. The saves take an optional
 * compress flag, and the deletes act on the same record key.
 */
using System;
using Renlerio.MPC.Common.Documents;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    public interface IConfigurationWorker
    {
        ConfigurationData GetConfigurationHeader(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
        string GetConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
        string GetConfigurationEx(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, out ConfigurationData header);

        /// <summary>
        /// The overloads that take an attempt count are marked obsolete, because resiliency
        /// policies now set the number of attempts; new code should call the overloads without the
        /// count.
        /// </summary>
        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, int saveAttempts);
        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress, int saveAttempts);
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration);
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress);

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, int saveAttemptCount);
        void DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
    }
}
