/*
 * Immutable description of a stored configuration: its compressed and total lengths, a revision
 * number, a config count, a chunk count and the raw text.
 */
namespace Renlerio.MPC.Common.Documents
{
    public class ConfigurationData
    {
        /// <summary>
        /// This shorter constructor sets the revision number, config count and chunk count to zero.
        /// </summary>
        public ConfigurationData(int compressedLength, int totalLength, string rawConfiguration)
            : this(compressedLength, totalLength, 0, 0, 0, rawConfiguration)
        {
        }

        public ConfigurationData(int compressedLength, int totalLength, int revisionNumber, int configCount, int chunkCount, string rawConfiguration)
        {
            CompressedLength = compressedLength;
            TotalLength = totalLength;
            RevisionNumber = revisionNumber;
            ConfigCount = configCount;
            ChunkCount = chunkCount;
            RawConfiguration = rawConfiguration;
        }

        public int CompressedLength { get; }
        public int TotalLength { get; }
        public int RevisionNumber { get; }
        public int ConfigCount { get; }
        public int ChunkCount { get; }

        public string RawConfiguration { get; }
    }
}
