/*
 * Query that matches attribute values. The pairs are kept in a list, so their order is preserved
 * and the same attribute may be added more than once. EnumAttributes returns the live list.
 */
using System.Collections.Generic;
using Renlerio.Common.Utility;

namespace Renlerio.MSCrm.Core.Query
{
    public class CrmQueryByAttribute : CrmQueryBase
    {
        private readonly List<Pair<string, object>> _attributes = new List<Pair<string, object>>();

        public CrmQueryByAttribute(string entityName)
            : base(entityName)
        {
        }

        public void AddAttributeValue(string attributeName, object value)
        {
            _attributes.Add(new Pair<string, object>(attributeName, value));
        }

        public IEnumerable<Pair<string, object>> EnumAttributes()
        {
            return _attributes;
        }
    }
}
