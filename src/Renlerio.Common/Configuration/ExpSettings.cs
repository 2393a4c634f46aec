namespace Renlerio.Common.Configuration
{
    /// <summary>
    /// The product's general settings.
    /// </summary>
    public static class ExpSettings
    {
        public static DiagnosticsSettings Diagnostics { get; } = new DiagnosticsSettings();

        public class DiagnosticsSettings
        {
            /// <summary>
            /// How much diagnostic detail is logged; 0 logs none.
            /// </summary>
            public int Level { get; set; }
        }
    }
}
