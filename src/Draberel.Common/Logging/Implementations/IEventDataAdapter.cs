/*
 * Abstraction over an Event Hubs EventDataBatch exposing the batch, its count and TryAdd.
 */
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;

namespace Draberel.Common.Logging.Implementations
{
    public interface IEventDataAdapter
    {
        int BatchCount { get; }
        EventDataBatch EventDataBatch { get; }
        bool TryAdd(EventData eventData);
    }
}
