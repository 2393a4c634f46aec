/*
 * Stores a configuration string for a CRM record as one exp_configuration header with related
 * exp_configurationchunk records, and reads it back. Saving can compress the text to Base64 and
 * split it into chunks. It saves the header and its chunks in one call, then deletes every other
 * header for the same record. Reading runs a fetch query taken from resources and groups the
 * joined rows by header id. It places chunks by sequence number and returns the first header whose
 * chunks are all present. The text is decompressed unless it already starts like XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Configuration;
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Documents;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sdk.Crm50.Properties;
using Renlerio.MSCrm.Core.Sdk.Crm50.WebApi;
using Renlerio.MSCrm.Core.Sys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Sys
{
    public sealed class ConfigurationWorkerImpl: IConfigurationWorker
    {
        #region Class ConfigResult

        /// <summary>
        /// Gathers one header and its chunks while the joined query rows are read. RawConfiguration
        /// stays empty until ActualChunkCount matches the header's exp_chunkcount.
        /// </summary>
        private class ConfigResult
        {
            public ConfigResult(CrmEntity header)
            {
                Header = header;
                RawConfiguration = string.Empty;
                ActualChunkCount = 0;
            }

            public CrmEntity Header { get; }
            public string RawConfiguration { get; set; }
            public int ActualChunkCount { get; set; }
            /// <summary>
            /// Sized from exp_chunkcount and indexed by exp_seqno. Slots for chunks that never
            /// arrive stay null.
            /// </summary>
            public string[] Chunks { get; set; }
        }

        #endregion
        
        /// <summary>
        /// Maximum chunk length passed to the Split extension when a configuration is cut into
        /// exp_configurationchunk records.
        /// </summary>
        private const int ChunkSize = 100000;

        /// <summary>
        /// Returns only header numbers, with no text. When no complete configuration exists,
        /// convHeaderEntity yields a ConfigurationData of zeros.
        /// </summary>
        ConfigurationData IConfigurationWorker.GetConfigurationHeader(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
        {
            var result = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
            return convHeaderEntity(result?.Header, null);
        }
        /// <summary>
        /// Returns null when no header with all of its chunks was found.
        /// </summary>
        string IConfigurationWorker.GetConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
        {
            var result = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
            if (result == null) return null;
            return decompressConfiguration(result.RawConfiguration);
        }
        /// <summary>
        /// The header is assigned even when nothing is found. It carries the raw stored text, which
        /// may still be compressed, while the return value is decompressed.
        /// </summary>
        string IConfigurationWorker.GetConfigurationEx(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, out ConfigurationData header)
        {
            var result = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
            header = convHeaderEntity(result?.Header, result?.RawConfiguration);
            if (result?.RawConfiguration == null) return null;
            return decompressConfiguration(result?.RawConfiguration);
        }

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, int saveAttempts)
        {
            ((IConfigurationWorker) this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, true);
        }

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress, int saveAttempts)
        {
            ((IConfigurationWorker) this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, compress);
        }

        void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration)
        {
            ((IConfigurationWorker) this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, true);
        }

        /// <summary>
        /// A configuration with zero line items deletes all stored configurations instead of
        /// saving. Otherwise the new header is saved before the old ones are deleted, so for a
        /// moment two headers exist for the record.
        /// </summary>
        void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress)
        {
            var configLineItemCount = Configuration.GetLineItemCount(configuration);

            if (configLineItemCount == 0)
            {
                ((IConfigurationWorker) this).DeleteConfiguration(
                    proxy, configuredEntityName, configuredEntityId);
            }
            else
            {
                var header = getNewConfigurationEntity(configuredEntityName, configuredEntityId);
                // Chunks and header take the configured record's owner. This throws
                // ArgumentException if that record does not exist.
                var ownerId = getConfiguredEntityHeaderOwner(proxy, configuredEntityName, configuredEntityId);
                header.SetOwner("ownerid", ownerId);

                // doCompress falls back to the plain text when compression fails, so configToSave
                // may be uncompressed even when compress is true.
                var configToSave = compress ? doCompress(configuration) : configuration;

                // Read before the save: the previous revision plus one, or 1 when no complete
                // configuration exists.
                var revNo = getRevisionNumber(proxy, configuredEntityName, configuredEntityId);

                header.SetString("exp_name", "Configuration for " + configuredEntityName + " " + configuredEntityId.ToString("B").ToUpper());
                // Zero when compression was not requested. If compression was requested but
                // failed, this records the plain text's length.
                header.SetInt("exp_compressedlength", compress && configToSave != null ? configToSave.Length: 0);
                header.SetInt("exp_totallength", configuration.Length);
                header.SetInt("exp_revisionnumber", revNo);

                // A null string yields no chunks, and exp_chunkcount is then 0.
                var chunks = configToSave != null ? configToSave.Split(ChunkSize) : new string[]{};

                header.SetInt("exp_chunkcount", chunks.Length);
                header.SetInt("exp_configcount", configLineItemCount);

                var cclist = new List<CrmEntity>();

                for (var i = 0; i < chunks.Length; i++)
                {
                    var cc = new CrmEntity(CrmName.exp_configurationchunk);
                    cc.SetOwner("ownerid", ownerId);
                    cc.SetInt("exp_revisionnumber", revNo);  // nice to have for easy retrieval
                    // Reading puts each chunk back at this index, so chunks may arrive in any
                    // order.
                    cc.SetInt("exp_seqno",i);
                    cc.SetString("exp_name", "Configuration Chunk for " + configuredEntityName + " " + configuredEntityId.ToString("B").ToUpper());
                    cc.SetString("exp_chunkdata",chunks[i]);
                    cclist.Add(cc);
                }

                // The chunks are attached through this relationship so the single SaveEntity call
                // below creates them together with the header.
                var chunksrelEntSet = new CrmRelatedEntitySet(CrmName.exp_configurationchunk, "exp_Configuration_exp_ConfigurationChunk", cclist);
                header.RelatedEntites.Add(chunksrelEntSet);
                var saveResult = CrmEntityDataEngine.SaveEntity(proxy, null, header);
                if (!saveResult.Success)
                    throw new Exception("Failed to save configuration entity to CRM.");

                // The saved header's id is excluded, so only the older configurations for the
                // record are deleted.
                var deleted = deleteConfigurations(proxy, configuredEntityName, configuredEntityId, header.Id.ToString());

                // At this point the new configuration is already saved. Failing here leaves it in
                // place next to any old headers that were not removed.
                if (!deleted)
                    throw new Exception("Failed to delete old configurations from CRM after saving new configuration.");
            }
        }

        /// <summary>
        /// Returns the Base64 compressed text, or the original text unchanged if CompressToBase64
        /// does not report Success.
        /// </summary>
        private string doCompress(string configuration)
        {
            string comptext;
            CompressionResult result = CompressionUtil.CompressToBase64(configuration, out comptext);
            if (result != CompressionResult.Success)
            {
                return configuration;
            }
            return comptext;
        }

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void IConfigurationWorker.DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, int saveAttemptCount)
        {
            // The attempt count is ignored, and so is the result of the delete.
            deleteConfigurations(proxy, configuredEntityName, configuredEntityId);
        }

        void IConfigurationWorker.DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
        {
            deleteConfigurations(proxy, configuredEntityName, configuredEntityId);
        }

        /// <summary>
        /// Deletes one at a time and stops at the first failed delete, returning false and leaving
        /// the rest. It returns true when nothing matches. With exceptConfigId set, that header
        /// survives.
        /// </summary>
        private static bool deleteConfigurations(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string exceptConfigId = null)
        {
            var old_configs = getConfigEntities(proxy, configuredEntityName, configuredEntityId, exceptConfigId);
            foreach (var cfg in old_configs)
            {
                var result = CrmEntityDataEngine.SaveEntity(proxy, null, cfg, CrmOperationType.Delete);
                if (!result.Success)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lookup field on exp_configuration that points to the configured record: a name X yields
        /// "exp_ref_Xid".
        /// </summary>
        private static string getMappingFieldName(CrmName configuredEntityName)
        {
            return "exp_ref_" + configuredEntityName + "id";
        }

        /// <summary>
        /// Queries the configured record by its key field, reading only ownerid, and returns the
        /// owner of the first match.
        /// </summary>
        private static CrmEntityIdentifier getConfiguredEntityHeaderOwner(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
        {
            var qba = new QueryByAttribute(configuredEntityName);
            qba.AddAttributeValue(CrmEntity.CalcKeyPropertyName(configuredEntityName), configuredEntityId);
            qba.ColumnSet = new ColumnSet("ownerid");
            var entities = (EntityCollection)proxy.QueryNative(qba);

            if (entities.Entities.Count == 0)
                throw new ArgumentException("Configured entity (" + configuredEntityName + ", " + configuredEntityId.ToString("B")+") could not be found.");

            var configuredEntity = entities.Entities[0].ToCrmEntity();
            return configuredEntity.GetOwner("ownerid");
        }

        /// <summary>
        /// Fills both placeholders in the resource fetch XML. Its result rows carry chunk fields
        /// under the "exp_configurationchunk." alias, which getEffectiveConfiguration reads.
        /// </summary>
        private static FetchExpression getConfigurationsQuery(string entityMapFieldName, Guid entityId)
        {
            string fetchQuery =
                Resources.GetConfigurationHeader_FetchXML.Replace("{MAP_FIELD_NAME}", entityMapFieldName)
                    .Replace("{ENTITY_ID}", entityId.ToString());                    
            return new FetchExpression(fetchQuery);
        }

        /// <summary>
        /// Selects only header ids for the record, adding a NotEqual condition when an id must be
        /// kept.
        /// </summary>
        private static QueryExpression getConfigurationIdentifiersQuery(string entityMapFieldName, Guid entityId, string exceptConfigId = null)
        {
            FilterExpression f = new FilterExpression(LogicalOperator.And);
            f.AddCondition(entityMapFieldName, ConditionOperator.Equal, entityId);

            if (!string.IsNullOrEmpty(exceptConfigId))
            {
                f.AddCondition("exp_configurationid", ConditionOperator.NotEqual, exceptConfigId);
            }

            var q = new QueryExpression(CrmName.exp_configuration);
            q.ColumnSet = new ColumnSet("exp_configurationid");
            q.Criteria = f;

            return q;
        }

        private static CrmEntity getNewConfigurationEntity(CrmName entityName, Guid entityId)
        {
            var fieldName = getMappingFieldName(entityName);
            var header = new CrmEntity(CrmName.exp_configuration);
            header.SetLookup(fieldName, new CrmEntityIdentifier(entityName, entityId));
            return header;
        }

        private static int getRevisionNumber(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
        {
            var effective = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
            if (effective == null)
                return 1;
            
            // A missing revision is read as 0, so the next revision is 1.
            return effective.Header.GetInt("exp_revisionnumber", 0).Value + 1;
        }

        /// <summary>
        /// Each row is one header joined with one chunk, so a header with n chunks appears in n
        /// rows. Chunk-aliased attributes are stripped when the read-only header is built from a
        /// header's first row. The loop stops at the first header whose counted chunks equal
        /// exp_chunkcount. Example: with exp_chunkcount 2, the row with seqno 0 makes the count 1
        /// and nothing happens. The row with seqno 1 makes it 2, the chunks are joined and that
        /// header is returned. A header that never completes is not returned, and the method
        /// returns null if none completes.
        /// </summary>
        private static ConfigResult getEffectiveConfiguration(ICrmServiceProxy proxy, CrmName entityName, Guid entityId)
        {
            var entityMapFieldName = getMappingFieldName(entityName);
            var entities = (EntityCollection)proxy.QueryNative(getConfigurationsQuery(entityMapFieldName, entityId));

            ConfigResult result = null;
            var headerMap = new Dictionary<Guid, ConfigResult>();

            using (var e = entities.Entities.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    var entity = e.Current;
                    if ( ! headerMap.ContainsKey(entity.Id))
                    {
                        var attributes = entity.Attributes
                            .Select(kvp => kvp.FromProp(entity.FormattedValues))
                            .Where(kvp => !kvp.Name.StartsWith("exp_configurationchunk."));

                        var header = CrmEntity.CreateReadOnly(CrmName.exp_configuration, entity.Id, attributes);
                        var entry = new ConfigResult(header);
                        // This cast throws if exp_chunkcount is missing from the row.
                        var chunkCount = (int)entity["exp_chunkcount"];
                        entry.Chunks = new string[chunkCount];
                        headerMap.Add(entity.Id, entry);
                    }

                    var currentEntry = headerMap[entity.Id];

                    if (entity.Contains("exp_configurationchunk.exp_chunkdata"))
                    {
                        var chunk = (AliasedValue) entity["exp_configurationchunk.exp_chunkdata"];
                        var chunkData = (string) chunk.Value;

                        if (entity.Contains("exp_configurationchunk.exp_seqno"))
                        {
                            var chunkSeq = (AliasedValue) entity["exp_configurationchunk.exp_seqno"];
                            var seqno = (int) chunkSeq.Value;
                            // The seqno must be below exp_chunkcount or the array access throws. A
                            // repeated seqno overwrites its slot but still adds to the count.
                            currentEntry.Chunks[seqno] = chunkData;
                            currentEntry.ActualChunkCount += 1;
                        }
                        else
                        {
                            CrmLog.LogText("Unexpected result; encountered a configuration chunk with no sequence number");
                        }
                    }

                    if (currentEntry.Header.GetInt("exp_chunkcount") == currentEntry.ActualChunkCount)
                    {
                        // string.Join turns any null slot into empty text.
                        currentEntry.RawConfiguration = string.Join("", currentEntry.Chunks);
                        result = currentEntry;
                        break;
                    }
                }
            }

            // Only headers read before the loop stopped are counted, so this warning depends on
            // the order in which the query returns rows.
            if (headerMap.Count > 1)
            {
                CrmLog.LogText("Unexpected result; a maximum of only one configuration is "+
                               "supported for each parent entity; most recently saved complete configuration returned.");
            }

            return result;
        }

        /// <summary>
        /// Returns id-only entities, which are enough for deleteConfigurations to issue deletes.
        /// </summary>
        private static List<CrmEntity> getConfigEntities(ICrmServiceProxy proxy, CrmName entityName, Guid entityId, string exceptConfigId = null)
        {
            var fieldName = getMappingFieldName(entityName);
            var q = getConfigurationIdentifiersQuery(fieldName, entityId, exceptConfigId);

            var configurations = (EntityCollection)proxy.QueryNative(q);
            return configurations.Entities.Select(e=>e.ToCrmEntity()).ToList();
        }

        private static ConfigurationData convHeaderEntity(CrmEntity configHeader, string rawConfiguration)
        {
            // With no header, every number is zero and the raw text is null.
            if (configHeader == null)
                return new ConfigurationData(0, 0, null);

            return new ConfigurationData(
                    configHeader.GetInt("exp_compressedlength").Value, 
                    configHeader.GetInt("exp_totallength").Value, 
                    configHeader.GetInt("exp_revisionnumber").Value, 
                    configHeader.GetInt("exp_configcount").Value, 
                    configHeader.GetInt("exp_chunkcount").Value, rawConfiguration);
        }

        /// <summary>
        /// Tries three readings in order: text that already starts as XML, Base64 decompression,
        /// then the legacy form. A legacy result is used only if it starts with '&lt;'. In every
        /// other case the raw text is returned unchanged.
        /// </summary>
        private static string decompressConfiguration(string rawConfiguration)
        {
            if (isUncompressedConfiguration(rawConfiguration))
                return rawConfiguration;

            string result;
            var success = CompressionUtil.DecompressFromBase64(rawConfiguration, out result);
            if (success)
                return result;

            // Attempt to decompress the legacy way
            try
            {
                result = CompressionUtil.Decompress_Deprecated(rawConfiguration);
                return ( ! string.IsNullOrEmpty(result) && result[0] == '<') ? result : rawConfiguration;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "Unable to decompress the configuration XML");
                return rawConfiguration;
            }
        }

        private static bool isUncompressedConfiguration(string input)
        {
            // Null or whitespace input counts as compressed, so it goes on to the decompression
            // attempts.
            return !string.IsNullOrWhiteSpace(input)
                            && (input.StartsWith("<mpcconfiguration") || input.StartsWith("<?xml"));
        }
    }
}
