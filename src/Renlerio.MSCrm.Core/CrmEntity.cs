/*
 * In-memory record of a CRM entity: a logical name, an id in which Guid.Empty means new, a map of
 * properties keyed by name, and related entity sets. The typed setters wrap each value in a
 * CrmProperty with its CrmPropType and runtime type. The typed getters read values back and fall
 * back to a default when the name is missing or the stored value has another type. CreateReadOnly
 * freezes the property map, and MakeWritable copies it into a new, unfrozen entity with its data
 * types remapped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xrm.Sdk;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core
{
    public class CrmEntity
    {
        /// <summary>
        /// Keyed by property name with the default case-sensitive comparison, so setting a name
        /// again replaces the earlier property.
        /// </summary>
        private readonly Dictionary<string, CrmProperty> _properties = new Dictionary<string, CrmProperty>();

        public CrmEntity(CrmName name)
            : this(name, Guid.Empty)
        {
        }

        public CrmEntity(CrmName name, Guid id)
        {
            Name = name;
            Id = id;
            RelatedEntites = new List<CrmRelatedEntitySet>();
        }

        /// <summary>
        /// Properties are added before IsReadOnly is set, because setProperty refuses once it is
        /// true. If a name repeats in the input, its last property is kept.
        /// </summary>
        public static CrmEntity CreateReadOnly(CrmName name, Guid id, IEnumerable<CrmProperty> properties)
        {
            var entity = new CrmEntity(name, id);
            foreach (var property in properties)
                entity.setProperty(property);
            entity.IsReadOnly = true;
            return entity;
        }

        /// <summary>
        /// For example, 'account' gives 'accountid'.
        /// </summary>
        public static string CalcKeyPropertyName(string logicalName)
        {
            return logicalName + "id";
        }

        #region Properties

        public CrmName Name { get; }
        public Guid Id { get; private set; }
        public bool IsNew => Id == Guid.Empty;
        /// <summary>
        /// Checked only by setProperty; UpdateId and RelatedEntites do not look at it.
        /// </summary>
        public bool IsReadOnly { get; private set; }
        public ICollection<CrmRelatedEntitySet> RelatedEntites { get; }

        #endregion

        public IEnumerable<CrmProperty> EnumProperties()
        {
            return _properties.Values;
        }

        public void UpdateId(Guid id)
        {
            Id = id;
        }

        public CrmEntityIdentifier GetIdentifier()
        {
            return new CrmEntityIdentifier(Name, Id);
        }

        /// <summary>
        /// The copy keeps the name, id, values and ActualDataType, takes each DataType from the
        /// callback, and shares the same related set instances. It is never read-only, even when
        /// this entity is.
        /// </summary>
        public CrmEntity MakeWritable(Func<CrmProperty, CrmPropType> dataType)
        {
            var entity = new CrmEntity(Name, Id);
            foreach (var property in _properties.Values)
                entity.setProperty(CrmProperty.FromSource(property.Name, property.Value, dataType(property), property.ActualDataType));
            foreach (var relatedEntitySet in RelatedEntites)
                entity.RelatedEntites.Add(relatedEntitySet);
            return entity;
        }

        /// <summary>
        /// Writes one header line with the name, the braced id and a read-only marker, then one
        /// indented line for each property and each relationship name.
        /// </summary>
        public string ToDiagString()
        {
            var text = new StringBuilder();
            text.AppendLine(Name + " " + Id.ToString("B") + (IsReadOnly ? " (read-only)" : string.Empty));
            foreach (var property in _properties.Values)
                text.AppendLine("  " + property);
            foreach (var relatedEntitySet in RelatedEntites)
                text.AppendLine("  [" + relatedEntitySet.RelationshipName + "]");
            return text.ToString();
        }

        #region Getters

        public int? GetInt(string name)
        {
            return GetInt(name, null);
        }

        public int? GetInt(string name, int? defaultValue)
        {
            return getValue(name, defaultValue);
        }

        public Guid? GetKey(string name)
        {
            return getValue<Guid?>(name, null);
        }

        public Guid? GetGuid(string name, Guid? defaultValue)
        {
            return getValue(name, defaultValue);
        }

        /// <summary>
        /// Returns the picklist's int only when a CrmNamedValue is stored and holds a value; a
        /// stored default CrmNamedValue yields defaultValue.
        /// </summary>
        public int? GetPicklist(string name, int? defaultValue)
        {
            var namedValue = getValue<CrmNamedValue?>(name, null);
            return namedValue.HasValue && namedValue.Value.HasValue ? namedValue.Value.Value : defaultValue;
        }

        public bool? GetBoolean(string name, bool? defaultValue)
        {
            return getValue(name, defaultValue);
        }

        public string GetString(string name, string defaultValue)
        {
            return getValue(name, defaultValue);
        }

        public CrmEntityIdentifier GetLookup(string name, CrmEntityIdentifier defaultValue)
        {
            return getValue(name, defaultValue);
        }

        /// <summary>
        /// Reads the same way as GetLookup with a null default, and does not check whether the
        /// property was stored as an owner or a lookup.
        /// </summary>
        public CrmEntityIdentifier GetOwner(string name)
        {
            return getValue<CrmEntityIdentifier>(name, null);
        }

        #endregion

        #region Setters

        public void SetKey(string name, Guid value)
        {
            setProperty(CrmProperty.FromSource(name, value, CrmPropType.XrmGuid, typeof(Guid)));
        }

        public void SetString(string name, string value)
        {
            setProperty(CrmProperty.FromSource(name, value, CrmPropType.XrmString, typeof(string)));
        }

        public void SetInt(string name, int value)
        {
            setProperty(CrmProperty.FromSource(name, value, CrmPropType.XrmInteger, typeof(int)));
        }

        /// <summary>
        /// Lookups and owners record EntityReference as their actual type, even though the stored
        /// value is a CrmEntityIdentifier.
        /// </summary>
        public void SetLookup(string name, CrmEntityIdentifier value)
        {
            setProperty(CrmProperty.FromSource(name, value, CrmPropType.XrmLookup, typeof(EntityReference)));
        }

        public void SetOwner(string name, CrmEntityIdentifier value)
        {
            setProperty(CrmProperty.FromSource(name, value, CrmPropType.XrmOwner, typeof(EntityReference)));
        }

        #endregion

        /// <summary>
        /// Returns defaultValue when the name is missing or the stored value is not a T. For
        /// example, GetInt on a property set with SetString gives the default instead of throwing.
        /// </summary>
        private T getValue<T>(string name, T defaultValue)
        {
            return _properties.TryGetValue(name, out var property) && property.Value is T value ? value : defaultValue;
        }

        private void setProperty(CrmProperty property)
        {
            if (IsReadOnly) throw new InvalidOperationException("Unable to change a readonly CrmEntity; a new instance must be created.");
            _properties[property.Name] = property;
        }
    }
}
