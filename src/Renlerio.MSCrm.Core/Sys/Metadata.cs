/*
 * Declares an empty static class named Metadata in the Sys namespace.
 */
namespace Renlerio.MSCrm.Core.Sys
{
    public static class Metadata
    {
    }
}
