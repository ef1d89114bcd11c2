// Stand-in for the CompositeUI event broker's enum, which no package registry serves.
namespace Microsoft.Practices.CompositeUI.EventBroker
{
    /// <summary>
    /// The thread a topic's handler is called on.
    /// </summary>
    public enum ThreadOption
    {
        Publisher,
        UserInterface
    }
}
