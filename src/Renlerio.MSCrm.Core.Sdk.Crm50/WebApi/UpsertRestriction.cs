/*
 * Upsert limits: none, or blocking the create or the update path.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    public enum UpsertRestriction
    {
        None = 0,
        PreventCreate = 1,
        PreventUpdate = 2
    }
}
