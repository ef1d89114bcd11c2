namespace FTM.Shared
{
    using System;

    /// <summary>
    /// Raises events that may have no listener.
    /// </summary>
    public static class EventHandlerExtensions
    {
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
