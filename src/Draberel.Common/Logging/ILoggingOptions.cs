/*
 * Logging settings: log file, Event Hub and Blob Storage connection URLs, partition name.
 */
namespace Draberel.Common.Logging
{
    public interface ILoggingOptions
    {
        string LogFile { get; set; }
        string EventHubLoggerConnectionUrl { get; set; }
        string BlobStorageLoggerConnectionUrl { get; set; }
        string PartitionName { get; set; }
    }
}
