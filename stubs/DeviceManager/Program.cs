// Stand-in for the Device Manager server, which cannot be had here, so the VDM and its clients can
// be run and watched. It listens on 127.0.0.1, answers handshake, ping, arrival and removal events
// with a DeviceManagerEventResponse under the request's RequestId, keeps the arrived devices by
// DeviceURI, passes each arrival and removal on to every other open connection, and answers a
// devices-info ClientCommandRequest with the kept devices. Anything else is printed and ignored.
// It does not check or enforce the order of the handshake, does not time out silent VDMs, does
// not keep anything across restarts and sends no commands of its own.
//
// Start (from the root):    dotnet build stubs/DeviceManager/DeviceManagerStandIn.csproj
//                           mono stubs/DeviceManager/bin/Debug/net48/DeviceManagerStandIn.exe [port]   (default 47001)
// Stop:   Ctrl+C, or kill <pid> (SIGTERM); nothing is saved, so nothing needs shutting down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;

namespace Peltevel.Gov.OBBERIA.EC.Stubs.DeviceManager
{
    /// <summary>
    /// A console Device Manager: one reading thread per connection, ASCII XML messages framed by
    /// the end tag of their root element, one line on the console for each thing that happens.
    /// </summary>
    public static class Program
    {
        private const int _DefaultPort = 47001;
        private static readonly TimeSpan _PingReportInterval = TimeSpan.FromSeconds(10);

        private static readonly object _ConnectionsLock = new object();
        private static readonly List<Connection> _Connections = new List<Connection>();

        /// <summary>
        /// Arrived devices by DeviceURI; also locked while the list is printed so lines stay in order.
        /// </summary>
        private static readonly Dictionary<string, DeviceManagerEventRequestArrival> _Devices =
            new Dictionary<string, DeviceManagerEventRequestArrival>();

        public static int Main(string[] args)
        {
            // Flushed per line so a redirected log shows each line at once.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(TextWriter.Synchronized(output));

            int port = _DefaultPort;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port <= 0 || port > 65535))
            {
                Console.WriteLine("Usage: mono DeviceManagerStandIn.exe [port]   (default {0})", _DefaultPort);
                return 2;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Device Manager stand-in listening on 127.0.0.1:{0}", port);
            while (true)
            {
                var connection = new Connection(listener.AcceptSocket());
                lock (_ConnectionsLock)
                {
                    _Connections.Add(connection);
                }
                Console.WriteLine("Connection from {0}", connection.Name);
                new Thread(() => Read(connection)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads one connection until it closes or fails, handling every whole message the reader
        /// yields, including further ones already buffered behind the first.
        /// </summary>
        private static void Read(Connection connection)
        {
            var reader = new XmlSocketReader();
            var state = new SocketState { Socket = connection.Socket };
            try
            {
                int bytesRead;
                while ((bytesRead = connection.Socket.Receive(state.ReadBuffer)) > 0)
                {
                    for (byte[] message = reader.ParseRequest(bytesRead, state); message != null; message = reader.ParseRequest(0, state))
                    {
                        Handle(connection, Encoding.ASCII.GetString(message));
                    }
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
            }
            Drop(connection);
        }

        /// <summary>
        /// Answers one whole message; arrivals and removals also update the devices and are passed on.
        /// </summary>
        private static void Handle(Connection connection, string message)
        {
            MessageType messageType;
            DeviceManagerEventRequest request = null;
            ClientCommandRequest command = null;
            try
            {
                messageType = MessageUtility.GetXmlMessageType(message);
                if (messageType >= MessageType.VDMHandShakeEventRequest && messageType <= MessageType.VDMRemovalEventRequest)
                {
                    request = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);
                }
                else if (messageType == MessageType.ClientCommandRequest)
                {
                    command = MessageSerializer.Deserialize<ClientCommandRequest>(message);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Ignored an unreadable message ({0})", exception.Message);
                return;
            }

            switch (messageType)
            {
                case MessageType.VDMHandShakeEventRequest:
                    Console.WriteLine("Handshake from a VDM");
                    break;
                case MessageType.VDMPingEventRequest:
                    // Pings come about once a second, so a connection's are counted and reported
                    // at most once per interval.
                    connection.PingCount++;
                    if (DateTime.UtcNow - connection.LastPingReport >= _PingReportInterval)
                    {
                        connection.LastPingReport = DateTime.UtcNow;
                        Console.WriteLine("Ping ({0} so far from {1})", connection.PingCount, connection.Name);
                    }
                    break;
                case MessageType.VDMArrivalEventRequest:
                    DeviceManagerEventRequestArrival arrival = request.Arrival;
                    lock (_Devices)
                    {
                        Console.WriteLine("Arrival: {0} {1} serial {2} at {3}", arrival.DeviceMake, arrival.DeviceModel, arrival.SerialNumber, arrival.DeviceURI);
                        _Devices[arrival.DeviceURI ?? string.Empty] = arrival;
                        PrintDevices();
                    }
                    break;
                case MessageType.VDMRemovalEventRequest:
                    lock (_Devices)
                    {
                        Console.WriteLine("Removal: {0}", request.Removal.DeviceURI);
                        _Devices.Remove(request.Removal.DeviceURI ?? string.Empty);
                        PrintDevices();
                    }
                    break;
                case MessageType.ClientCommandRequest:
                    DeviceManagerEventRequestArrival[] devices;
                    lock (_Devices)
                    {
                        devices = _Devices.Values.ToArray();
                    }
                    Console.WriteLine("Devices info request from {0}: {1} device(s)", connection.Name, devices.Length);
                    Send(connection, new ClientCommandResponse { RequestId = command.RequestId, Devices = devices });
                    return;
                default:
                    Console.WriteLine("Ignored a {0} message <{1}>", messageType, MessageUtility.GetRootNode(message));
                    return;
            }

            Send(connection, new DeviceManagerEventResponse { RequestId = request.RequestId });
            if (messageType == MessageType.VDMArrivalEventRequest || messageType == MessageType.VDMRemovalEventRequest)
            {
                PassOn(connection, message);
            }
        }

        /// <summary>
        /// Prints the kept devices; the caller holds the _Devices lock.
        /// </summary>
        private static void PrintDevices()
        {
            IEnumerable<string> lines = _Devices.Values.Select(device =>
                string.Format("{0} {1} {2} {3}", device.DeviceURI, device.DeviceMake, device.DeviceModel, device.SerialNumber));
            Console.WriteLine(_Devices.Count == 0 ? "Devices (0)" : string.Format("Devices ({0}): {1}", _Devices.Count, string.Join("; ", lines)));
        }

        /// <summary>
        /// Passes an arrival or removal, as received, to every open connection but its sender.
        /// </summary>
        private static void PassOn(Connection sender, string message)
        {
            Connection[] others;
            lock (_ConnectionsLock)
            {
                others = _Connections.Where(connection => connection != sender).ToArray();
            }
            Console.WriteLine("Passed on to {0} other connection(s)", others.Length);
            foreach (Connection other in others)
            {
                Send(other, message);
            }
        }

        /// <summary>
        /// Writes a message as ASCII XML under the connection's lock: a string as it is, anything
        /// else serialized; a failed write drops the connection.
        /// </summary>
        private static void Send(Connection connection, object message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message as string ?? MessageSerializer.Serialize(message));
            try
            {
                lock (connection.SendLock)
                {
                    connection.Socket.Send(bytes);
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                Drop(connection);
            }
        }

        /// <summary>
        /// Forgets and closes a connection; only the first call for it prints, later ones (as
        /// from its reading thread once the socket is closed under it) do nothing.
        /// </summary>
        private static void Drop(Connection connection)
        {
            lock (_ConnectionsLock)
            {
                if (!_Connections.Remove(connection))
                {
                    return;
                }
            }
            try
            {
                connection.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
            }
            connection.Socket.Close();
            Console.WriteLine("Connection closed ({0})", connection.Name);
        }

        /// <summary>
        /// One accepted socket, the lock its writes go under, and its ping count for the console.
        /// </summary>
        private sealed class Connection
        {
            public readonly Socket Socket;
            public readonly string Name;
            public readonly object SendLock = new object();
            public int PingCount;
            public DateTime LastPingReport = DateTime.MinValue;

            public Connection(Socket socket)
            {
                Socket = socket;
                Name = socket.RemoteEndPoint.ToString();
            }
        }
    }
}
