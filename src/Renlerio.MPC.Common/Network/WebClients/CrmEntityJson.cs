/*
 * Turns a CrmEntity into a compact Web API JSON object. toJObject walks the entity's properties,
 * writes lookups as OData bind entries and passes other values to toToken. It then nests each
 * related entity set as an array, calling itself on every related record, so related records can
 * nest to any depth. Serialize is the only entry point and writes the result without indentation.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Network.WebClients
{
    internal static class CrmEntityJson
    {
        public static string Serialize(CrmEntity entity)
        {
            return toJObject(entity).ToString(Formatting.None);
        }

        private static JObject toJObject(CrmEntity entity)
        {
            var json = new JObject();
            foreach (CrmProperty property in entity.EnumProperties())
            {
                if (property.Value is CrmEntityIdentifier reference)
                    json[property.Name + "@odata.bind"] = reference.HasId ? (JToken)$"/{reference.LogicalName.PluralValue}({reference.Id:D})" : JValue.CreateNull();
                else
                    json[property.Name] = toToken(property.Value);
            }

            // Related records name their entity type, as the navigation property doesn't tell it.
            foreach (CrmRelatedEntitySet relatedEntitySet in entity.RelatedEntites)
                json[relatedEntitySet.RelationshipName] = new JArray(relatedEntitySet.RelatedCrmEntities.Select(related =>
                {
                    var relatedJson = toJObject(related);
                    relatedJson.AddFirst(new JProperty("@odata.type", "Microsoft.Dynamics.CRM." + related.Name));
                    return relatedJson;
                }));

            return json;
        }

        private static JToken toToken(object value)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case CrmNamedValue namedValue:
                    // A default CrmNamedValue holds no value and is written as null, not 0.
                    return namedValue.HasValue ? new JValue(namedValue.Value) : JValue.CreateNull();
                case CrmMultiSelect multiSelect:
                    // Values join with bare commas, so 1 and 3 give '1,3', unlike the ', ' that
                    // CrmMultiSelect.ToString uses.
                    return string.Join(",", multiSelect.Values);
                default:
                    return JToken.FromObject(value);
            }
        }
    }
}
