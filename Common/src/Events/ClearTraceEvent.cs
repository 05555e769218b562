/*
 * Prism event without payload; subscribers learn only that it was published.
 */
using Prism.Events;

namespace Common.Events
{
    public class ClearTraceEvent : PubSubEvent
    {
    }
}
