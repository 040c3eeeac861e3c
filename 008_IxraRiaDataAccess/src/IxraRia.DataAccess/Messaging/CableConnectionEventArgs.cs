/*
 * Tells ConnectionStateChanged handlers whether the client connected (true) or lost its connection
 * (false).
 */
using System;

namespace IxraRia.DataAccess.Messaging
{
    public class CableConnectionEventArgs : EventArgs
    {
        public CableConnectionEventArgs(bool isConnected) => IsConnected = isConnected;

        public bool IsConnected { get; }
    }
}
