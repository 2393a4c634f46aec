using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MSCrm.Core
{
    /// <summary>
    /// The values of a multi-select option set, with their display text.
    /// </summary>
    public class CrmMultiSelect
    {
        public CrmMultiSelect(IEnumerable<int> values, string formatted)
        {
            Values = values.ToArray();
            FormattedValue = formatted;
        }

        public IEnumerable<int> Values { get; }
        public string FormattedValue { get; }

        public override string ToString()
        {
            return string.Join(", ", Values);
        }
    }
}
