/*
 * Named request with a map of parameters. Set replaces a parameter of the same name. Get returns
 * default for a missing name and casts otherwise, so asking for the wrong type throws
 * InvalidCastException.
 */
using System.Collections.Generic;

namespace Renlerio.MSCrm.Core
{
    public class CrmRequest
    {
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public CrmRequest(string requestName)
        {
            RequestName = requestName;
        }

        public string RequestName { get; }

        public void Set(string name, object value)
        {
            _parameters[name] = value;
        }

        public T Get<T>(string name)
        {
            return _parameters.TryGetValue(name, out var value) ? (T)value : default(T);
        }

        public IEnumerable<KeyValuePair<string, object>> EnumProperties()
        {
            return _parameters;
        }
    }
}
