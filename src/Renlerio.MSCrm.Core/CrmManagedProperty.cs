/*
 * Holds a value tagged with a managed property's logical name, with a settable Value and
 * CanBeChanged flag; ToString prints the name and the value. CrmBooleanManagedProperty fixes the
 * value type to bool.
 */
namespace Renlerio.MSCrm.Core
{
    public abstract class CrmManagedProperty<T>
    {
        protected CrmManagedProperty(string managedPropertyLogicalName)
        {
            ManagedPropertyLogicalName = managedPropertyLogicalName;
        }

        public string ManagedPropertyLogicalName { get; }
        public bool CanBeChanged { get; set; }
        public T Value { get; set; }

        public override string ToString()
        {
            return ManagedPropertyLogicalName + ": " + Value;
        }
    }

    public class CrmBooleanManagedProperty : CrmManagedProperty<bool>
    {
        public CrmBooleanManagedProperty(string managedPropertyLogicalName)
            : base(managedPropertyLogicalName)
        {
        }
    }
}
