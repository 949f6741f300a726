namespace ZALVAVIA.CWIBoard.Port
{
    /// <summary>
    /// What CommandSender writes through.
    /// </summary>
    public interface IPort
    {
        void WriteLine(string data);
    }
}
