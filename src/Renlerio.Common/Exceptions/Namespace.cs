namespace Renlerio.Common.Exceptions
{
}
