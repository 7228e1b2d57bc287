/*
 * Get-only interface giving the product OS, a PartitionCollection, an ExportPlatform, the app-data
 * folder path and three strings.
 */
namespace CoreLib
{
    public interface MemoryOptions
    {
        Seldevel.Common.ProductOS ProductOS { get; }
        PartitionCollection AboutInfo { get; }
        ExportPlatform PP2Platform { get; }
        string AppDataFolder { get; }
        string QuoteForm { get; }
        string RegisterCommand { get; }
        string IncreaseConnection { get; }
    }
}
