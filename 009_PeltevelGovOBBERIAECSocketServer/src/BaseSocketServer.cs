namespace Peltevel.Gov.OBBERIA.EC.SocketServer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    using Peltevel.Gov.OBBERIA.EC.Messages;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
    using Peltevel.Gov.OBBERIA.EC.SocketServer.Delegates;
    using Peltevel.Gov.OBBERIA.EC.Utilities;

    /// <summary>
    /// Base for the TCP servers a device's clients connect to: listens on the loopback address,
    /// reads each client on its own thread, and passes each complete message to ProcessMessage on
    /// a thread-pool thread, so a handler that waits does not hold up the reads.
    /// </summary>
    public abstract class BaseSocketServer
    {
        protected const string _TraceCategoryName = "SocketServer";

        private readonly int _PortNumber;

        private Socket _Listener;

        private volatile bool _IsShuttingDown;

        private readonly List<Socket> _Clients = new List<Socket>();

        /// <summary>
        /// The client each request came from, by its id, so the response goes back to it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Socket> _Requesters = new ConcurrentDictionary<string, Socket>();

        public event SocketServerStartedHandler OnSocketServerStarted;

        protected BaseSocketReader Reader { get; set; }

        protected BaseSocketServer(int portNo)
        {
            _PortNumber = portNo;
        }

        protected abstract void ProcessMessage(byte[] messageBytes, Socket client);

        /// <summary>
        /// Listens, raises OnSocketServerStarted and returns; clients are accepted on a thread of
        /// the server's own.
        /// </summary>
        public void Start()
        {
            _Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Bind(new IPEndPoint(IPAddress.Loopback, _PortNumber));
            _Listener.Listen(10);

            Thread acceptThread = new Thread(AcceptClients);
            acceptThread.IsBackground = true;
            acceptThread.Name = GetType().Name + " " + _PortNumber;
            acceptThread.Start();

            TraceLogger.Log(string.Format("Socket server listening on port:{0}", _PortNumber), _TraceCategoryName, Common.Start.ToString());
            if (OnSocketServerStarted != null)
            {
                OnSocketServerStarted();
            }
        }

        public void Shutdown()
        {
            _IsShuttingDown = true;
            if (_Listener != null)
            {
                _Listener.Close();
            }
            lock (_Clients)
            {
                foreach (Socket client in _Clients)
                {
                    client.Close();
                }
                _Clients.Clear();
            }
            TraceLogger.Log(string.Format("Socket server on port:{0} shut down", _PortNumber), _TraceCategoryName, Common.ShutDown.ToString());
        }

        /// <summary>
        /// A response goes to the client whose request has its id; anything else, such as an
        /// event, goes to every client connected. A client that has gone is logged and skipped.
        /// </summary>
        public void Send(SocketMessage message)
        {
            Socket requester;
            List<Socket> clients;
            if (message.CorrelationID != null && _Requesters.TryRemove(message.CorrelationID, out requester))
            {
                clients = new List<Socket> { requester };
            }
            else
            {
                lock (_Clients)
                {
                    clients = new List<Socket>(_Clients);
                }
            }

            foreach (Socket client in clients)
            {
                try
                {
                    lock (client)
                    {
                        client.Send(message.Message);
                    }
                }
                catch (Exception exception)
                {
                    TraceLogger.Log(string.Format("Error while sending {0} on port:{1}, Exception:{2}", message.MessageType, _PortNumber, exception.Message), _TraceCategoryName, Common.Send.ToString());
                }
            }
        }

        /// <summary>
        /// Subclasses note each request's id as they decode it.
        /// </summary>
        protected void RememberRequester(string requestId, Socket client)
        {
            if (requestId != null)
            {
                _Requesters[requestId] = client;
            }
        }

        private void AcceptClients()
        {
            while (!_IsShuttingDown)
            {
                Socket client;
                try
                {
                    client = _Listener.Accept();
                }
                catch (Exception)
                {
                    // The listener was closed by Shutdown.
                    break;
                }

                lock (_Clients)
                {
                    _Clients.Add(client);
                }
                Thread readThread = new Thread(ReadClient);
                readThread.IsBackground = true;
                readThread.Start(client);
                TraceLogger.Log(string.Format("Client connected on port:{0}", _PortNumber), _TraceCategoryName, Common.Connect.ToString());
            }
        }

        private void ReadClient(object state)
        {
            Socket client = (Socket)state;
            SocketState socketState = new SocketState();
            socketState.Socket = client;
            try
            {
                int bytesRead;
                while ((bytesRead = client.Receive(socketState.ReadBuffer)) > 0)
                {
                    // One read may end a message, or hold several: each whole one is handed on, and
                    // the rest waits in socketState for the next read.
                    byte[] messageBytes = Reader.ParseRequest(bytesRead, socketState);
                    while (messageBytes != null)
                    {
                        byte[] message = messageBytes;
                        ThreadPool.QueueUserWorkItem(delegate { HandleMessage(message, client); });
                        messageBytes = Reader.ParseRequest(0, socketState);
                    }
                }
            }
            catch (Exception exception)
            {
                if (!_IsShuttingDown)
                {
                    TraceLogger.Log(string.Format("Error while reading on port:{0}, Exception:{1}", _PortNumber, exception.Message), _TraceCategoryName, Common.Read.ToString());
                }
            }

            lock (_Clients)
            {
                _Clients.Remove(client);
            }
            client.Close();
            TraceLogger.Log(string.Format("Client disconnected from port:{0}", _PortNumber), _TraceCategoryName, Common.Disconnect.ToString());
        }

        private void HandleMessage(byte[] messageBytes, Socket client)
        {
            try
            {
                ProcessMessage(messageBytes, client);
            }
            catch (Exception exception)
            {
                TraceLogger.Log(string.Format("Error while processing a message on port:{0}, Exception:{1}, {2}", _PortNumber, exception.Message, exception.StackTrace), _TraceCategoryName, Common.ProcessMessage.ToString());
            }
        }
    }
}
