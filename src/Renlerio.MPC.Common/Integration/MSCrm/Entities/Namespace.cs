namespace Renlerio.MPC.Common.Integration.MSCrm.Entities
{
}
