namespace Renlerio.MSCrm.Core.Logging
{
}
