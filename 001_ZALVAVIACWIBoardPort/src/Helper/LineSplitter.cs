using System;
using System.Collections.Generic;

namespace ZALVAVIA.CWIBoard.Helper
{
    /// <summary>
    /// Cuts the bytes that arrive from the port into lines ended by "\n". The bytes of an
    /// unfinished line wait for the next block.
    /// </summary>
    public class LineSplitter
    {
        public event Action<byte[]> LineReceived;

        private readonly List<byte> _pending = new List<byte>();

        public void OnIncomingBinaryBlock(object sender, byte[] block)
        {
            foreach (byte b in block)
            {
                if (b != (byte)'\n')
                {
                    _pending.Add(b);
                    continue;
                }
                // The delimiter itself is not handed on.
                byte[] line = _pending.ToArray();
                _pending.Clear();
                LineReceived?.Invoke(line);
            }
        }
    }
}
