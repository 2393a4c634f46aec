/*
 * Result of CompressionUtil.CompressToBase64; Failure means an exception was caught and logged.
 */
namespace Renlerio.Common.Utility
{
    public enum CompressionResult
    {
        Success,
        Failure
    }
}
