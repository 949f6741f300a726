using System;

namespace ZALVAVIA.CWIBoard.Port
{
    /// <summary>
    /// The board's port as the program uses it: connection, its state and the lines received.
    /// </summary>
    public interface ICWIPort
    {
        event EventHandler Connected;

        event EventHandler Disconnected;

        event EventHandler<CWIPort.LineReceivedEventArgs> LineReceived;

        bool IsOpen { get; }

        bool Connect(string port);
    }
}
