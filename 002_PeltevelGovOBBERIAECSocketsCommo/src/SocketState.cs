namespace Peltevel.Gov.OBBERIA.EC.Sockets.Common
{
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// ReadBuffer is refilled on each read, while TotalDataBuffer carries a partial message across
    /// reads. Changing BufferSize affects only instances created afterwards.
    /// </summary>
    public class SocketState
    {
        /// <summary>
        /// Size of receive buffer
        /// </summary>
        public static int BufferSize = 32768;
        /// <summary>
        /// Receive buffer
        /// </summary>
        public byte[] ReadBuffer = new byte[BufferSize];
        /// <summary>
        /// Send buffer
        /// </summary>
        public byte[] SendBuffer = new byte[BufferSize ];
        /// <summary>
        /// Client  socket.
        /// </summary>
        public Socket Socket { get; set; }

        /// <summary>
        /// Data buffer
        /// </summary>
        public List<byte> TotalDataBuffer = new List<byte>();

        public ManualResetEvent ThreadNotifyingEvent { get; set; }


    }
}
