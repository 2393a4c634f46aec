/*
 * Exception for CRM failures, built from a message alone or from a message and its inner cause.
 */
using System;

namespace Renlerio.MSCrm.Core.Exceptions
{
    public class CrmException : Exception
    {
        public CrmException(string message)
            : base(message)
        {
        }

        public CrmException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
