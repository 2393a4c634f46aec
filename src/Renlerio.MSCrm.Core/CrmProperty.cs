/*
 * Immutable name and value pair tagged with a CrmPropType and the runtime type it came from. The
 * constructor is private, so FromSource is the only way to build one. ToString gives 'name (type):
 * value', which CrmEntity.ToDiagString uses.
 */
using System;

namespace Renlerio.MSCrm.Core
{
    public sealed class CrmProperty
    {
        private CrmProperty(string name, object value, CrmPropType dataType, Type actualDataType)
        {
            Name = name;
            Value = value;
            DataType = dataType;
            ActualDataType = actualDataType;
        }

        public string Name { get; }
        public object Value { get; }
        public CrmPropType DataType { get; }

        public Type ActualDataType { get; }

        public static CrmProperty FromSource(string name, object value, CrmPropType dataType, Type actualDataType)
        {
            return new CrmProperty(name, value, dataType, actualDataType);
        }

        public override string ToString()
        {
            return Name + " (" + DataType + "): " + Value;
        }
    }
}
