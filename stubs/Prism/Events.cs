// Stand-in for Prism.Core's Prism.Events (no registry serves Prism.Core here).
// UPyTool only registers, injects and derives from these types.
namespace Prism.Events
{
    public interface IEventAggregator
    {
    }

    public class EventAggregator : IEventAggregator
    {
    }

    public abstract class PubSubEvent
    {
    }
}
