/*
 * Declares loading and committing Settings through a CRM proxy, plus reading one typed setting
 * with a fallback default.
 */
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    public interface ISettingsWorker
    {
        Settings LoadSettings(ICrmServiceProxy proxy);
        void CommitSettings(ICrmServiceProxy proxy, Settings settings, out int affectedCount);
        T RetrieveSetting<T>(ICrmServiceProxy proxy, string settingName, T defaultValue);
    }
}
