using ZALVAVIA.CWIBoard.Port;

namespace ZALVAVIA.CWIBoard.CWIBoard
{
    /// <summary>
    /// Writes the motor and force commands to the board, one line each.
    /// </summary>
    public class CommandSender
    {
        private readonly IPort _port;

        public CommandSender(IPort port)
        {
            _port = port;
        }

        public void Send(string command)
        {
            _port.WriteLine(command);
        }
    }
}
