namespace Renlerio.Common
{
    /// <summary>
    /// The kinds of principal that can hold access.
    /// </summary>
    public enum SecurableTypeId
    {
        User,
        Team
    }
}
