/*
 * Option value with its display text. Only the constructor fills _value, so a default instance has
 * HasValue false, Value 0 and an empty ToString.
 */
namespace Renlerio.MSCrm.Core
{
    public struct CrmNamedValue
    {
        private readonly int? _value;

        public CrmNamedValue(int value, string formatted)
        {
            _value = value;
            FormattedValue = formatted;
        }

        public bool HasValue => _value.HasValue;
        public int Value => _value.GetValueOrDefault();
        public string FormattedValue { get; }

        public override string ToString()
        {
            return HasValue ? Value + " (" + FormattedValue + ")" : string.Empty;
        }
    }
}
