namespace FTM.Connectivity
{
    using System;

    /// <summary>
    /// Tells that the network connection changed.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState currentState)
        {
            CurrentState = currentState;
        }

        public ConnectionState CurrentState { get; private set; }
    }
}
