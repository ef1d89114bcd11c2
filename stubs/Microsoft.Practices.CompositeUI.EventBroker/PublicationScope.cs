// Stand-in for the CompositeUI event broker's enum, which no package registry serves.
namespace Microsoft.Practices.CompositeUI.EventBroker
{
    /// <summary>
    /// Who receives a published topic.
    /// </summary>
    public enum PublicationScope
    {
        Global
    }
}
