/*
 * Says whether a TypedSecurableId refers to a user or a team.
 */
namespace Renlerio.Common
{
    public enum SecurableTypeId
    {
        User,
        Team
    }
}
