/*
 * Supplies fixed product settings as a MemoryOptions implementation; each property returns a
 * constant or a string from EditorOptions.RegisterCommand.
 */
using Seldevel.Common;

namespace CoreLib
{
    public class AspectLoader : MemoryOptions
    {
        public AspectLoader()
        {
        }

        /// <summary>
        /// Built when the instance is created, so its timestamp is the UTC time of construction,
        /// not of the read.
        /// </summary>
        private PartitionCollection aboutInfo = new PartitionCollection(
            EditorOptions.RegisterCommand(76696),
            EditorOptions.RegisterCommand(76723),
            System.DateTime.UtcNow);
        public PartitionCollection AboutInfo
        {
            get => aboutInfo;
            set => aboutInfo = value;
        }

        public string AppDataFolder => EditorOptions.RegisterCommand(76696);

        public string RegisterCommand => EditorOptions.RegisterCommand(76696);

        public ProductOS ProductOS => ProductOS.NotSpecified;

        public string IncreaseConnection => EditorOptions.RegisterCommand(76696);

        public string QuoteForm => EditorOptions.RegisterCommand(76696);

        public ExportPlatform PP2Platform => ExportPlatform.reasonEnabled;
    }
}
