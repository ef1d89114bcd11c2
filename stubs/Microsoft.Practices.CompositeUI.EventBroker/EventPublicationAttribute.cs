// Stand-in for the CompositeUI event broker's attribute, which no package registry serves: it
// names a topic an event publishes to. The host program joins the topics.
namespace Microsoft.Practices.CompositeUI.EventBroker
{
    using System;

    /// <summary>
    /// Marks an event as the publisher of a topic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EventPublicationAttribute : Attribute
    {
        public EventPublicationAttribute(string topic, PublicationScope scope)
        {
        }
    }
}
