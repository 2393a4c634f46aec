/*
 * Holds one named string setting with its record id and tracks whether it must be saved: built
 * with an empty id it starts dirty, and SetId later stores an id and clears that flag.
 */
using System;

namespace Renlerio.MSCrm.Core.Sys
{
    public class Setting
    {
        private string _value;

        public Setting(Guid id, string name, string value)
        {
            Id = id;
            Name = name;
            _value = value;
            IsDirty = id == Guid.Empty;
        }

        public Guid Id { get; private set; }
        public string Name { get; }

        public string Value
        {
            get { return _value; }
            set
            {
                // Assigning an equal string leaves IsDirty unchanged; only an actual change marks
                // the setting dirty.
                if (_value == value) return;
                _value = value;
                IsDirty = true;
            }
        }

        public bool IsDirty { get; private set; }

        public bool IsMarkedForDeletion { get; private set; }

        public void MarkForDeletion()
        {
            IsMarkedForDeletion = true;
        }

        public void SetId(Guid id)
        {
            Id = id;
            IsDirty = false;
        }
    }
}
