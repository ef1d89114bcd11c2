// Stand-in for the CompositeUI event broker's attribute, which no package registry serves: it
// names a topic a method handles. The host program joins the topics and calls the method.
namespace Microsoft.Practices.CompositeUI.EventBroker
{
    using System;

    /// <summary>
    /// Marks a method as the handler of a topic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic, ThreadOption thread)
        {
        }
    }
}
