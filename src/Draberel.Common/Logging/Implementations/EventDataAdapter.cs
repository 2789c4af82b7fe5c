/*
 * Wraps an Event Hubs EventDataBatch behind IEventDataAdapter; when built with the parameterless
 * constructor the batch is null, so BatchCount reports 0 and TryAdd returns false.
 */
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using System.Collections.Generic;

namespace Draberel.Common.Logging.Implementations
{
    public class EventDataAdapter : IEventDataAdapter
    {
        public int BatchCount => EventDataBatch?.Count ?? 0;

        public EventDataBatch EventDataBatch { get; }

        public EventDataAdapter()
        { }
        public EventDataAdapter(EventDataBatch eventDataBatch)
        {
            EventDataBatch = eventDataBatch;
        }

        public bool TryAdd(EventData eventData)
        {
            return EventDataBatch?.TryAdd(eventData) ?? false;
        }
    }
}
