namespace Renlerio.MPC.Common.Utility
{
}
