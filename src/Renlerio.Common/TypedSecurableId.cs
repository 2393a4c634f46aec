/*
 * Immutable pairing of a user-or-team kind with a string id and a display name.
 */
namespace Renlerio.Common
{
    public class TypedSecurableId
    {
        public TypedSecurableId(SecurableTypeId typeId, string id, string name)
        {
            TypeId = typeId;
            Id = id;
            Name = name;
        }

        public SecurableTypeId TypeId { get; }
        public string Id { get; }
        public string Name { get; }
    }
}
