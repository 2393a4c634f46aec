/*
 * Exposes a read-only flag that says whether duplicate detection is enabled.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    interface IDuplicateDetectionOption
    {
        bool EnableDuplicateDetection { get; }
    }
}
