/*
 * Chooses what CrmEntityDataEngine.SaveEntity does: save the entity or delete it.
 */
namespace Renlerio.MSCrm.Core.Sys
{
    public enum CrmOperationType
    {
        Save,
        Delete
    }
}
