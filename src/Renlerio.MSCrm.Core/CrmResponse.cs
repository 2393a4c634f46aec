/*
 * Named response holding result values by name. Only code in this assembly can add results,
 * through InternalSet. Get returns default for a missing name and casts the stored value
 * otherwise.
 */
using System.Collections.Generic;

namespace Renlerio.MSCrm.Core
{
    public class CrmResponse
    {
        private readonly Dictionary<string, object> _results = new Dictionary<string, object>();

        public CrmResponse(string responseName)
        {
            ResponseName = responseName;
        }

        public string ResponseName { get; }

        public T Get<T>(string name)
        {
            return _results.TryGetValue(name, out var value) ? (T)value : default(T);
        }

        internal void InternalSet(string name, object value)
        {
            _results[name] = value;
        }
    }
}
