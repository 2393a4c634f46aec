/*
 * Extension that tests whether a Guid equals Guid.Empty.
 */
using System;

namespace Renlerio.Common.Utility
{
    public static class GuidExt
    {
        public static bool IsEmpty(this Guid value)
        {
            return value == Guid.Empty;
        }
    }
}
