/*
 * Keeps Setting objects in insertion order, allowing duplicates; EnumSettings hands out an array
 * copy, so Add or Remove during enumeration does not disturb it.
 */
using System.Collections.Generic;

namespace Renlerio.MSCrm.Core.Sys
{
    public class Settings
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public void Add(Setting setting)
        {
            _settings.Add(setting);
        }

        public void Remove(Setting setting)
        {
            _settings.Remove(setting);
        }

        public IEnumerable<Setting> EnumSettings()
        {
            return _settings.ToArray();
        }
    }
}
