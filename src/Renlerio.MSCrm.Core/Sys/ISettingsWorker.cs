using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    /// <summary>
    /// Loads and stores the product's settings (exp_setting records).
    /// </summary>
    public interface ISettingsWorker
    {
        Settings LoadSettings(ICrmServiceProxy proxy);
        void CommitSettings(ICrmServiceProxy proxy, Settings settings, out int affectedCount);
        T RetrieveSetting<T>(ICrmServiceProxy proxy, string settingName, T defaultValue);
    }
}
