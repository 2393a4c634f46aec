namespace Renlerio.MSCrm.Core.Sys
{
    /// <summary>
    /// The system metadata of the product's CRM entities.
    /// </summary>
    public static class Metadata
    {
    }
}
