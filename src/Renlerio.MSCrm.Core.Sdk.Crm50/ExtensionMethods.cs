/*
 * Converts entities and attribute values between the Xrm SDK types (Entity, OptionSetValue, Money,
 * EntityReference and others) and the CrmEntity/CrmProperty model. FromProp maps each SDK value to
 * a CrmProperty. It tags the property with a Crm* kind and records the runtime type the value came
 * from. GetTargetPropType reads that runtime type back to choose an Xrm* kind, and ToProp switches
 * on the Xrm* kind to rebuild the SDK value. ToEntity walks a CrmEntity's properties and related
 * entities recursively through ToProp, while ToCrmEntity goes the other way through FromProp.
 * GetPropType maps attribute type names from metadata to the same Xrm* kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    public static class ExtensionMethods
    {
        public static Entity ToEntity(this CrmEntity entity)
        {
            // A new AttributeCollection replaces the default one, so attributes come only from
            // EnumProperties.
            Entity newEntity = new Entity(entity.Name)
            {
                Id = entity.Id,
                Attributes = new Microsoft.Xrm.Sdk.AttributeCollection()
            };

            // Each value goes through ToProp, so a property whose DataType has no case there
            // throws and aborts the whole conversion.
            foreach (var crmProperty in entity.EnumProperties())
                newEntity.Attributes.Add(crmProperty.Name, crmProperty.ToProp());

            // Related records become EntityCollections keyed by relationship name. Each child
            // converts recursively through ToEntity, so nested relationships at any depth are
            // carried along.
            foreach (var crmEntity in entity.RelatedEntites)
            {
                EntityCollection subCollection = new EntityCollection { EntityName = crmEntity.RelatedEntityName };
                subCollection.Entities.AddRange(crmEntity.RelatedCrmEntities.Select(crmDetail => crmDetail.ToEntity()).ToList());
                newEntity.RelatedEntities.Add(new Relationship(crmEntity.RelationshipName), subCollection);
            }

            return newEntity;
        }
        /// <summary>
        /// The ToEmpty* overloads keep only the logical name and Id and drop every attribute and
        /// related record.
        /// </summary>
        public static Entity ToEmptyEntity(this CrmEntity entity)
        {
            return new Entity(entity.Name, entity.Id);
        }
        public static Entity ToEmptyEntity(this Entity entity)
        {
            return new Entity(entity.LogicalName, entity.Id);
        }
        public static CrmEntity ToEmptyCrmEntity(this CrmEntity entity)
        {
            return new CrmEntity(entity.Name, entity.Id);
        }
        public static CrmEntity ToEmptyCrmEntity(this Entity entity)
        {
            return new CrmEntity(new CrmName(entity.LogicalName), entity.Id);
        }

        public static CrmEntity ToCrmEntity(this Entity entity)
        {
            // Throw if entity type or identifier is missing.
            if (string.IsNullOrEmpty(entity.LogicalName))
            {
                throw new ArgumentException("Entity logical name is missing; unable to convert instance to CrmEntity.");
            }
            if (entity.Id.IsEmpty())
            {
                string msg = string.Format("Entity ID is missing for type '{0}'; unable to convert instance to CrmEntity.  Expected attribute: {1}", entity.LogicalName, CrmEntity.CalcKeyPropertyName(entity.LogicalName));
                throw new ArgumentException(msg);
            }

            // Every attribute goes through FromProp with the entity's formatted values, so one
            // unsupported value type makes the whole conversion throw.
            return CrmEntity.CreateReadOnly(new CrmName(entity.LogicalName), entity.Id, entity.Attributes.Select(kvp => FromProp(kvp, entity.FormattedValues)));
        }
        public static CrmEntityIdentifier ToCrmEntityIdentifier(this Entity entity)
        {
            return new CrmEntityIdentifier(new CrmName(entity.LogicalName), entity.Id);
        }
        /// <summary>
        /// The type tests run in order and the first match wins. The recorded runtime type is what
        /// GetTargetPropType later uses to choose the SDK kind when converting back.
        /// </summary>
        public static CrmProperty FromProp(this KeyValuePair<string, object> kvp, FormattedValueCollection formattedValues)
        {
            string attrName = kvp.Key;
            object value = kvp.Value;
            // The AliasedValue is unwrapped, so a column from a linked entity converts like its
            // underlying value. A null inside still reaches the null branch below.
            if (value is AliasedValue) value = ((AliasedValue)value).Value;
            // Null gives XrmNone with no runtime type, which GetTargetPropType and ToProp both
            // pass through unchanged.
            if (value == null) return CrmProperty.FromSource(attrName, null, CrmPropType.XrmNone, null);
            Type actualDataType = value.GetType();

            if (value is string) return CrmProperty.FromSource(attrName, (string)value, CrmPropType.String, actualDataType);
            if (value is bool) return CrmProperty.FromSource(attrName, (bool)value, CrmPropType.Boolean, actualDataType);
            if (value is DateTime) return CrmProperty.FromSource(attrName, (DateTime)value, CrmPropType.DateTime, actualDataType);
            if (value is decimal) return CrmProperty.FromSource(attrName, (decimal)value, CrmPropType.Decimal, actualDataType);
            if (value is float) return CrmProperty.FromSource(attrName, (float)value, CrmPropType.Float, actualDataType);
            if (value is Double) return CrmProperty.FromSource(attrName, (Double)value, CrmPropType.Double, actualDataType);
            // Only the decimal amount is stored, but the runtime type stays Money.
            // GetTargetPropType therefore maps it back to XrmMoney, and ToProp wraps it again.
            if (value is Money) return CrmProperty.FromSource(attrName, ((Money)value).Value, CrmPropType.Money, actualDataType);
            if (value is int) return CrmProperty.FromSource(attrName, (int)value, CrmPropType.Integer, actualDataType);
            if (value is long) return CrmProperty.FromSource(attrName, (long)value, CrmPropType.Long, actualDataType);
            if (value is Guid) return CrmProperty.FromSource(attrName, (Guid)value, CrmPropType.Guid, actualDataType);
            if (value is OptionSetValue)
            {
                // The label comes from FormattedValues when present and is otherwise null.
                // statecode and statuscode are matched by attribute name and get their own kinds.
                // For example, OptionSetValue(1) on "statuscode" becomes CrmOptionSetStatusCode
                // with value 1 and its label.
                string formattedValue = formattedValues.Contains(attrName) ? formattedValues[attrName] : null;
                if (attrName == "statecode")
                    return CrmProperty.FromSource(attrName, new CrmNamedValue(((OptionSetValue)value).Value, formattedValue), CrmPropType.CrmOptionSetStateCode, actualDataType);
                if (attrName == "statuscode")
                    return CrmProperty.FromSource(attrName, new CrmNamedValue(((OptionSetValue)value).Value, formattedValue), CrmPropType.CrmOptionSetStatusCode, actualDataType);
                return CrmProperty.FromSource(attrName, new CrmNamedValue(((OptionSetValue)value).Value, formattedValue), CrmPropType.CrmOptionSet, actualDataType);
            }
            if (value is OptionSetValueCollection)
            {
                OptionSetValueCollection optionsValue = value as OptionSetValueCollection;
                // Only the integer values are kept, with one formatted string for the whole
                // selection.
                List<int> values = optionsValue.Select(optionSetValue => optionSetValue.Value).ToList();
                CrmMultiSelect crmValue = new CrmMultiSelect(values, formattedValues.Contains(attrName) ? formattedValues[attrName] : null);
                return CrmProperty.FromSource(attrName, crmValue, CrmPropType.CrmMultiSelect, actualDataType);
            }
            if (value is EntityReference)
            {
                EntityReference entRef = (EntityReference)value;
                // An owningbusinessunit reference with no logical name gets "businessunit". Every
                // other reference keeps whatever name it carries, even an empty one.
                string entityType = string.IsNullOrEmpty(entRef.LogicalName) && attrName == "owningbusinessunit" ? "businessunit" : entRef.LogicalName;
                CrmEntityIdentifier crmValue = new CrmEntityIdentifier(new CrmName(entityType), entRef.Id, entRef.Name);
                return CrmProperty.FromSource(attrName, crmValue, CrmPropType.CrmEntityIdentifier, actualDataType);
            }
            if (value is BooleanManagedProperty)
            {
                // NOTE: I know that in CRM terms there are 'known' managed properties that we can harvest, but
                // I cannot find a way to get those by name, and it varies by entity.  For now, we'll wrap this up
                // in a custom structure and expose what's available.
                BooleanManagedProperty managed = (BooleanManagedProperty)value;
                CrmManagedProperty<bool> prop = new CrmBooleanManagedProperty(managed.ManagedPropertyLogicalName) { CanBeChanged = managed.CanBeChanged, Value = managed.Value };
                return CrmProperty.FromSource(attrName, prop, CrmPropType.CrmBooleanManagedProperty, actualDataType);
            }

            // Any other runtime type, for example a byte array or an EntityCollection, throws, and
            // the message names that type.
            throw new ArgumentException("Unrecognized data type for conversion: " + actualDataType.FullName);
        }
        /// <summary>
        /// ToProp works from the Xrm* kind, such as those GetTargetPropType or GetPropType return.
        /// Any kind without a case reaches default and throws.
        /// </summary>
        public static object ToProp(this CrmProperty prop)
        {
            switch (prop.DataType)
            {
                case CrmPropType.XrmNone:
                case CrmPropType.XrmString:
                case CrmPropType.XrmInteger:
                case CrmPropType.XrmLong:
                case CrmPropType.XrmBoolean:
                case CrmPropType.XrmDateTime:
                case CrmPropType.XrmDecimal:
                case CrmPropType.XrmFloat:
                case CrmPropType.XrmDouble:
                case CrmPropType.XrmGuid:
                    // These plain values pass through unchanged, including null for XrmNone.
                    return prop.Value;

                case CrmPropType.XrmMoney:
                    // A null amount becomes Money(0), not null, so a money field converted this
                    // way is sent as zero.
                    return new Money((decimal?)prop.Value ?? 0);

                case CrmPropType.XrmOptionSet:
                case CrmPropType.XrmOptionSetStatusCode:
                case CrmPropType.XrmOptionSetStateCode:
                    var namedValue = (CrmNamedValue)prop.Value;
                    // An empty named value yields null. The cast throws if Value is not a
                    // CrmNamedValue.
                    return namedValue.HasValue ? new OptionSetValue(namedValue.Value) : null;

                case CrmPropType.XrmMultiSelect:
                    var multiSelect = prop.Value as CrmMultiSelect;
                    // Anything that isn't a CrmMultiSelect, including null, gives null.
                    List<OptionSetValue> values = multiSelect != null ? multiSelect.Values.Select(value => new OptionSetValue(value)).ToList() : null;
                    return values != null ? new OptionSetValueCollection(values) : null;

                case CrmPropType.XrmLookup:
                case CrmPropType.XrmCustomer:
                case CrmPropType.XrmOwner:
                case CrmPropType.XrmEntityReference:
                    var entityIdentifier = (CrmEntityIdentifier)prop.Value;
                    // The reference is built from the logical name and Id only; the display name
                    // the identifier carries is not passed on. An identifier without an Id gives
                    // null.
                    return entityIdentifier.HasId ? new EntityReference(entityIdentifier.LogicalName, entityIdentifier.Id) : null;

                case CrmPropType.XrmBooleanManagedProperty:
                    var boolManProp = (CrmBooleanManagedProperty)prop.Value;
                    // Ugly, but BooleanManagedProperty is sealed with .ctor marked internal.
                    Type boolManPropType = typeof(BooleanManagedProperty);
                    // Looks up the non-public instance constructor taking (bool, string), which
                    // receives the value first and then the managed property logical name.
                    var managedPropConstructor = boolManPropType.GetConstructor(
                                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                                                    null,
                                                    new Type[] { typeof(bool), typeof(string) },
                                                    null
                                                );
                    if (managedPropConstructor == null) throw new ArgumentException("Unable to create BooleanManagedProperty; constructor not found.");
                    var crmBoolMan = (BooleanManagedProperty)managedPropConstructor.Invoke(new object[] { boolManProp.Value, boolManProp.ManagedPropertyLogicalName });
                    // CanBeChanged is set after construction because the constructor doesn't take
                    // it.
                    crmBoolMan.CanBeChanged = boolManProp.CanBeChanged;
                    return crmBoolMan;

                default:
                    throw new InvalidOperationException("Unrecognized or unsupported CRM data type for conversion of '" + prop.Name + "': " + prop.DataType);
            }
        }

        /// <summary>
        /// Chooses the SDK kind from the runtime type that FromProp recorded rather than from the
        /// Crm* kind. The exceptions are that XrmNone stays XrmNone and that option sets use
        /// DataType to tell plain, status and state apart.
        /// </summary>
        public static CrmPropType GetTargetPropType(this CrmProperty prop)
        {
            var actualType = prop.ActualDataType;
            // Checked before any type test because a null value has no recorded runtime type.
            if (prop.DataType == CrmPropType.XrmNone) return CrmPropType.XrmNone;

            if (actualType == typeof(string)) return CrmPropType.XrmString;
            if (actualType == typeof(bool)) return CrmPropType.XrmBoolean;
            if (actualType == typeof(DateTime)) return CrmPropType.XrmDateTime;
            if (actualType == typeof(decimal)) return CrmPropType.XrmDecimal;
            if (actualType == typeof(float)) return CrmPropType.XrmFloat;
            if (actualType == typeof(Double)) return CrmPropType.XrmDouble;
            if (actualType == typeof(Money)) return CrmPropType.XrmMoney;
            if (actualType == typeof(int)) return CrmPropType.XrmInteger;
            if (actualType == typeof(long)) return CrmPropType.XrmLong;
            if (actualType == typeof(Guid)) return CrmPropType.XrmGuid;
            if (actualType == typeof(EntityReference)) return CrmPropType.XrmEntityReference;
            if (actualType == typeof(OptionSetValue))
            {
                if (prop.DataType == CrmPropType.CrmOptionSet) return CrmPropType.XrmOptionSet;
                if (prop.DataType == CrmPropType.CrmOptionSetStatusCode) return CrmPropType.XrmOptionSetStatusCode;
                // Any DataType other than CrmOptionSet and CrmOptionSetStatusCode yields the state
                // code kind.
                return CrmPropType.XrmOptionSetStateCode;
            }
            if (actualType == typeof(BooleanManagedProperty)) return CrmPropType.XrmBooleanManagedProperty;
            if (actualType == typeof(OptionSetValueCollection)) return CrmPropType.XrmMultiSelect;

            // A missing ActualDataType on a property that isn't XrmNone reaches here and is
            // reported as NULL.
            throw new InvalidOperationException("Unrecognized or unsupported CRM data type: " + (null == actualType ? "NULL" : actualType.FullName));
        }

        /// <summary>
        /// Parses a metadata attribute type name into AttributeTypeCode and maps it to an Xrm*
        /// kind. For example, "Memo" and "String" both give XrmString.
        /// </summary>
        public static CrmPropType GetPropType(string crmAttributeType)
        {
            AttributeTypeCode attributeType;
            // Enum.TryParse also accepts numeric strings. An undefined number such as "999" parses
            // but then falls to default and throws.
            if (!Enum.TryParse(crmAttributeType, out attributeType)) throw new InvalidOperationException("Unable to convert the CRM attribute type '" + crmAttributeType + "' to its representative CrmPropType.");
            switch (attributeType)
            {
                case AttributeTypeCode.Boolean: return CrmPropType.XrmBoolean;
                case AttributeTypeCode.Customer: return CrmPropType.XrmCustomer;
                case AttributeTypeCode.DateTime: return CrmPropType.XrmDateTime;
                case AttributeTypeCode.Decimal: return CrmPropType.XrmDecimal;
                case AttributeTypeCode.Double: return CrmPropType.XrmDouble;
                case AttributeTypeCode.Integer: return CrmPropType.XrmInteger;
                case AttributeTypeCode.Lookup: return CrmPropType.XrmLookup;
                case AttributeTypeCode.Memo: return CrmPropType.XrmString;
                case AttributeTypeCode.Money: return CrmPropType.XrmMoney;
                case AttributeTypeCode.Owner: return CrmPropType.XrmOwner;
                case AttributeTypeCode.Picklist: return CrmPropType.XrmOptionSet;
                case AttributeTypeCode.State: return CrmPropType.XrmOptionSetStateCode;
                case AttributeTypeCode.Status: return CrmPropType.XrmOptionSetStatusCode;
                case AttributeTypeCode.String: return CrmPropType.XrmString;
                case AttributeTypeCode.Uniqueidentifier: return CrmPropType.XrmGuid;
                case AttributeTypeCode.BigInt: return CrmPropType.XrmLong;
                // EntityName, and every type code without its own case, throws.
                case AttributeTypeCode.EntityName:
                default: throw new InvalidOperationException("Unrecognized or unsupported CRM data type: " + attributeType);
            }
        }
    }
}
