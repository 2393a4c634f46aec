/*
 * Set of option values with their display text. The values are copied to an array when the object
 * is built, so later changes to the source sequence do not show here.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MSCrm.Core
{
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
