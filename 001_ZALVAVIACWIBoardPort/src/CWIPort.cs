/*
 * Wraps a serial port that talks to a CWI board. Connect sets up and opens the port. Incoming
 * bytes go from the DataReceived handler into the LineSplitter, and its LineReceived event hands
 * each complete line back as a byte array. Each line is decoded and sorted: a response line stores
 * the hardware and firmware versions and sets ValidResponse, an error line is only logged, and any
 * other line is raised through LineReceived. Open state is tracked in _wasOpenLastTime, so reading
 * IsOpen raises Connected or Disconnected when the port's state has changed since the last check.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using ZALVAVIA.CWIBoard.CWIBoard;
using ZALVAVIA.CWIBoard.Helper;
using log4net;

namespace ZALVAVIA.CWIBoard.Port
{
    public class CWIPort:ICWIPort, IPort
    {
        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler<LineReceivedEventArgs> LineReceived;

        private SerialPort      _port;
        private bool            _listening;
        private LineSplitter    _lineSplitter;
        /// <summary>
        /// Set to true only by CWILineReceived when a response line arrives; the constructor starts
        /// it at false and nothing in this class clears it again.
        /// </summary>
        private bool            _validResponse;
        private string          _cwiResponse;
        /// <summary>
        /// The last open state that was observed. CheckStatus compares it with the port so that
        /// Connected and Disconnected fire once per change rather than on every read of IsOpen.
        /// </summary>
        private bool            _wasOpenLastTime;
        private ILog            _logger;
        private string          _hardwareVersion;
        private string          _firmwareVersion;

        /// <summary>
        /// Reading this property has side effects, because CheckStatus may raise Connected or
        /// Disconnected before returning.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return CheckStatus();
            }
        }

        public string PortName
        {
            get
            {
                return _port.PortName;
            }
        }

        public LineSplitter LineSplitter
        {
            get
            {
                return _lineSplitter;
            }
            set
            {
                _lineSplitter = value;
            }
        }

        public bool ValidResponse
        {
            get
            {
                return _validResponse;
            }
            set
            {
                _validResponse = value;
            }
        }

        public string CWIResponse
        {
            get
            {
                return _cwiResponse;
            }
            set
            {
                _cwiResponse = value;
            }
        }

        public string HardwareVersion
        {
            get
            {
                return _hardwareVersion;
            }
            set
            {
                _hardwareVersion = value;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
            set
            {
                _firmwareVersion = value;
            }
        }



        public CWIPort()
        {
            _port               = new SerialPort();
            _listening          = false;
            _lineSplitter       = new LineSplitter();
            _wasOpenLastTime    = false;
            // Complete lines from the splitter created above are routed to CWILineReceived; this
            // subscription is made only here.
            LineSplitter.LineReceived   += CWILineReceived;
            ValidResponse       = false;
            CWIResponse         = "";
            _logger             = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// An already open port is disposed first, with a 500 ms pause, and then reconfigured as
        /// 115200 baud, 8 data bits, no parity, two stop bits and 100 ms timeouts. Returns false
        /// when the port is in use or its name is missing or invalid; exceptions of other types
        /// propagate.
        /// </summary>
        public bool Connect(string port)
        {
            if(_port.IsOpen)
            {
                _port.Dispose();
                _wasOpenLastTime = false;
                Thread.Sleep(500);
            }
            _port.BaudRate          = 115200;
            _port.Parity            = Parity.None;
            _port.DataBits          = 8;
            _port.StopBits          = StopBits.Two;
            _port.ReadTimeout       = 100;
            _port.WriteTimeout      = 100;
            _port.DtrEnable         = true;
            _port.RtsEnable         = true;
            // Removing before adding keeps a single handler attached even when Connect is called
            // many times on the same instance.
            _port.DataReceived      -= CWIDataReceived;
            _port.DataReceived      += CWIDataReceived;

            try
            {
                _port.PortName      = port;
                _port.Open();
                // Marking the port open before raising Connected means the next CheckStatus sees
                // no change and does not raise Connected a second time.
                _wasOpenLastTime = true;
                OnConnected(EventArgs.Empty);
                // Bytes buffered so far are discarded only after Connected subscribers have run.
                _port.DiscardInBuffer();
                return true;
            }
            catch (UnauthorizedAccessException ex) 
            {
                _logger.Error("Port " + port + " already in use.");
                _port.Dispose();
                Thread.Sleep(500);
                Console.WriteLine(ex);
                return false;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException)
            {
                _logger.Error("Port " + port + " does not exist or is not valid. Error: " + ex.Message);
                _port.Dispose();
                return false;
            }
        }

        /// <summary>
        /// For example, if the port closes after a successful Connect, the flag is true and IsOpen
        /// is false, so Disconnected fires once; later calls return false with no event.
        /// </summary>
        private bool CheckStatus()
        {
            if(_wasOpenLastTime && !_port.IsOpen)
            {
                _wasOpenLastTime = false;
                OnDisconnected(EventArgs.Empty);
            }
            else if(!_wasOpenLastTime && _port.IsOpen)
            {
                _wasOpenLastTime = true;
                OnConnected(EventArgs.Empty);
            }
            return _port.IsOpen;
        }

        public void Dispose()
        {
            try
            {
                _port.Dispose();
                _wasOpenLastTime = false;
            }
            catch (System.IO.IOException ex)
            {
                _logger.Error("Impossible to dispose of port " + _port.PortName + " at the moment. Error : " + ex.Message);
            }
        }

        /// <summary>
        /// A closed port yields an empty string, the same value as having nothing to read.
        /// </summary>
        public string ReadExisting()
        {
            try
            {
                return _port.ReadExisting();
            }
            catch (InvalidOperationException ex)
            {
                _logger.Error("Port " + _port.PortName + " is not open. Error : " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// A closed port or the 100 ms ReadTimeout set in Connect both yield an empty string, so
        /// callers cannot tell a failure from an empty line.
        /// </summary>
        public string ReadLine()
        {
            try
            {
                return _port.ReadLine();
            }
            catch (InvalidOperationException ex)
            {
                _logger.Error("Port " + _port.PortName + " is not open. Error: " + ex.Message);
                return "";
            }
            catch (TimeoutException ex)
            {
                _logger.Error("Timeout reading line on port " + _port.PortName + " or nothing to read. Error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Null data, a closed port and a write timeout are only logged; the caller gets no signal
        /// that nothing was sent.
        /// </summary>
        public void WriteLine(string data)
        {
            try
            {
                _port.WriteLine(data);
            }
            catch (ArgumentNullException ex)
            {
                _logger.Error("Nothing to write. Error: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                _logger.Error("Port " + _port.PortName + " is not open. Error: " + ex.Message);
            }
            catch (TimeoutException ex)
            {
                _logger.Error("Timeout writing to port " + _port.PortName + ". Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the thread SerialPort uses for its events. It reads whatever is buffered at that
        /// moment and passes the raw block to the splitter, which joins the blocks into lines.
        /// </summary>
        public void CWIDataReceived(object sender, SerialDataReceivedEventArgs evt)
        {
            try
            {
                SerialPort p = (SerialPort)sender;
                byte[] inBuffer = new byte[p.BytesToRead];

                // Only the bytes that were read are handed on.
                Array.Resize(ref inBuffer, p.Read(inBuffer, 0, inBuffer.Length));

                LineSplitter.OnIncomingBinaryBlock(this, inBuffer);
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading data from CWI: " + ex.Message);
            }
        }

        /// <summary>
        /// Lines are decoded with Encoding.Default, which depends on the platform. For a response,
        /// parts 1 and 2 of the space-split line become the hardware and firmware versions, with
        /// every 'V' removed from the firmware part. A response with fewer than three parts throws,
        /// and the catch below logs it after ValidResponse and CWIResponse have already been set.
        /// </summary>
        private void CWILineReceived(byte[] obj)
        {
            try
            {
                string data = Encoding.Default.GetString(obj);
                Console.WriteLine("CWI_RECEIVE: " + data);
                if (data.StartsWith(CWIConstants.CWIResponse))
                {
                    ValidResponse = true;
                    CWIResponse = data;
                    string[] split = data.Split(' ');
                    HardwareVersion = split[1];
                    FirmwareVersion = split[2];
                    FirmwareVersion = FirmwareVersion.Replace("V", "");
                }
                else if(data.StartsWith(CWIConstants.CWIErrorResponse))
                {
                    string error = "CWI_ERROR: " + data;
                    _logger.Error(error);
                }
                else
                {
                    LineReceivedEventArgs args = new LineReceivedEventArgs() { Line = data };
                    OnLineReceived(args);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading line from CWI: " + ex.Message);
            }
        }

        /// <summary>
        /// Copying the delegate to a local variable means an unsubscribe on another thread between
        /// the null check and the call cannot cause a null reference.
        /// </summary>
        protected virtual void OnConnected(EventArgs e)
        {
            EventHandler handler = Connected;
            if (handler == null) return;
            handler(this, e);
        }

        protected virtual void OnDisconnected(EventArgs e)
        {
            EventHandler handler = Disconnected;
            if (handler == null) return;
            handler(this, e);
        }

        protected virtual void OnLineReceived(LineReceivedEventArgs e)
        {
            EventHandler<LineReceivedEventArgs> handler = LineReceived;
            if (handler == null) return;
            handler(this, e);
        }

        /// <summary>
        /// Carries one decoded line that was neither a response nor an error line.
        /// </summary>
        public class LineReceivedEventArgs : EventArgs
        {
            public string Line { get; set; }
        }
    }
}
