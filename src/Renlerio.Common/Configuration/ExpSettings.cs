/*
 * Holds process-wide diagnostic settings; Log compares Level against each message's level.
 */
namespace Renlerio.Common.Configuration
{
    public static class ExpSettings
    {
        public static DiagnosticsSettings Diagnostics { get; } = new DiagnosticsSettings();

        public class DiagnosticsSettings
        {
            public int Level { get; set; }
        }
    }
}
