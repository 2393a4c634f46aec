/*
 * Reads and writes exp_setting records, which are name/value pairs. LoadSettings loads all of them
 * into a Settings collection. CommitSettings writes back only the settings that are dirty or
 * marked for deletion, deleting or saving each one and counting them. RetrieveSetting queries a
 * single setting by name and converts its value.
 */
using Renlerio.Common.Configuration;
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using static Renlerio.MSCrm.Core.Sys.Metadata;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Sys
{
    public class SettingsWorkerImpl : Core.Sys.ISettingsWorker
    {
        Core.Sys.Settings ISettingsWorker.LoadSettings(ICrmServiceProxy proxy)
        {
            var settings = new Core.Sys.Settings();

            var settingsQuery = new QueryExpression
            {
                EntityName = CrmName.exp_setting,
                ColumnSet = new ColumnSet("exp_settingid", "exp_name", "exp_value")
            };

            var settingsResult = (EntityCollection)proxy.QueryNative(settingsQuery);

            foreach (var entity in settingsResult.Entities)
            {
                var id = entity.Id;
                var name = (string)entity["exp_name"];
                // A record with no exp_value loads as an empty string rather than null.
                var value = entity.Contains("exp_value") ? (string)entity["exp_value"] : string.Empty;
                settings.Add(new Core.Sys.Setting(id, name, value));
            }
            return settings;
        }
        void ISettingsWorker.CommitSettings(ICrmServiceProxy proxy, Core.Sys.Settings settings, out int affectedCount)
        {
            affectedCount = 0;
            // ToArray takes a snapshot because the loop removes deleted settings from the same
            // collection it filtered.
            var dirties = settings.EnumSettings().Where(setting => setting.IsDirty || setting.IsMarkedForDeletion).ToArray();
            foreach (var setting in dirties)
            {
                // Deletions and saves both count toward affectedCount.
                ++affectedCount;
                if (setting.IsMarkedForDeletion)
                {
                    proxy.Delete(CrmName.exp_setting, setting.Id);
                    settings.Remove(setting);
                }
                else
                {
                    var entity = new CrmEntity(CrmName.exp_setting, setting.Id);
                    // The key field is set only when the entity is not new.
                    if (!entity.IsNew)
                        entity.SetKey("exp_settingid", setting.Id);
                    entity.SetString("exp_name", setting.Name);
                    entity.SetString("exp_value", setting.Value);
                    var newId = proxy.Save(entity);
                    // The id returned by Save is written back to the setting.
                    setting.SetId(newId);
                }
            }
        }

        /// <summary>
        /// Uses the first record with that name. It returns defaultValue when no record matches,
        /// when the value is absent, or when Convert.ChangeType fails, which is logged. Example:
        /// "42" with T int gives 42, while "abc" gives defaultValue.
        /// </summary>
        public T RetrieveSetting<T>(ICrmServiceProxy proxy, string settingName, T defaultValue)
        {
            var qba = new QueryByAttribute
            {
                EntityName = CrmName.exp_setting,
                ColumnSet = new ColumnSet("exp_name", "exp_value")
            };
            qba.AddAttributeValue("exp_name", settingName);

            var result = (EntityCollection)proxy.QueryNative(qba);
            T value = defaultValue;

            if (result.Entities.Count > 0)
            {
                var entity = result.Entities[0];
                if (entity.Contains("exp_value"))
                {
                    try
                    {
                        value = (T)Convert.ChangeType(entity["exp_value"], typeof(T));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex, "Unable to convert value: " + entity["exp_value"]);
                    }
                }
            }

            return value;
        }
    }
}
