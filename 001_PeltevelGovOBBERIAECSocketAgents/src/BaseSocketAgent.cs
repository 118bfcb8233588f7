/*
 * Implements the client side of a TCP link to one server for concrete agents that parse and handle
 * the messages. On the first Connect it tries each listed port in order and keeps the first one
 * that accepts; later Connect calls reconnect straight to that port. SendRequest registers request
 * correlation IDs, connects if needed, and blocks until SendCallback reports the send. It then
 * posts a read whose completions run through ReadCallback, which hands the bytes to Reader and
 * queues each complete message to ProcessMessage on the thread pool. The success flags are written
 * by callbacks on I/O threads and read by the caller once the per-call event is set.
 */
namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    using Peltevel.Gov.OBBERIA.EC.Messages;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
    using Peltevel.Gov.OBBERIA.EC.Utilities;

    public abstract class BaseSocketAgent
    {
        #region Scurity Critical code section with security critical members - Begin
        #region Critical members

        /// <summary>
        /// Static, so this one lock object is shared by every instance of every subclass.
        /// </summary>
        protected static object LockObject = new object();

        /// <summary>
        /// Static and shared by all agents; ConnectCallback sets it after each asynchronous connect
        /// finishes, whether it succeeded or not.
        /// </summary>
        protected static ManualResetEvent _ConnectDone = new ManualResetEvent(false);

        protected static ManualResetEvent _SendDone = new ManualResetEvent(false);

        protected static ManualResetEvent _ReceiveDone = new ManualResetEvent(false);

        #endregion Critical members

        protected const string _TraceCategoryName = "Socket";

        /// <summary>
        /// Set once IdentifyPortAndConnect finds a listening port; from then on Connect never
        /// probes the list again and reuses _PortNumber.
        /// </summary>
        private bool _IsPortIdentified;
        private bool _IsConnectSuccessful;
        private bool _IsSendSuccessful;
        private bool _IsReceiveSuccessful;

        /// <summary>
        /// When true, a DeviceManagerSocketAgent stops reading after one complete message instead
        /// of posting the next read.
        /// </summary>
        protected bool _IsVDM;

        protected IPEndPoint _RemoteEndpoint;

        /// <summary>
        /// Gets its Socket only when the port search succeeds; SendRequest and ReadCallback work
        /// with their own SocketState objects.
        /// </summary>
        protected SocketState _SocketState;

        protected Socket _Socket;

        /// <summary>
        /// With the list constructor this stays 0 until a port is identified, so log lines and
        /// exceptions raised before then report port 0.
        /// </summary>
        private int _PortNumber;

        private List<int> _PortNumbers;

        private string _ServerName;

        #endregion Scurity Critical code section with security critical members - End

        /// <summary>
        /// ReadCallback calls ParseRequest on this, so a subclass must set it before any read
        /// completes; if it is null, the resulting exception is caught and logged there.
        /// </summary>
        protected BaseSocketReader Reader { get; set; }

        /// <summary>
        /// Runs on a thread-pool thread once for each complete message returned by Reader, through
        /// the object overload below.
        /// </summary>
        protected abstract void ProcessMessage(byte[] messageBytes);

        public Socket Socket
        {
            get
            { return _Socket; }
            set
            { _Socket = value; }
        }

        /// <summary>
        /// The list holds only this port, so the first Connect probes exactly one port.
        /// </summary>
        public BaseSocketAgent(string serverName, int portNo)
        {
            _ServerName = serverName;
            _PortNumber = portNo;
            _PortNumbers = new List<int>();
            _PortNumbers.Add(portNo);
            _SocketState = new SocketState();
        }

        /// <summary>
        /// With an empty list the port search does nothing, so Connect leaves _IsConnectSuccessful
        /// false and SendRequest then throws a connection exception, on every call. The list is
        /// kept by reference, not copied.
        /// </summary>
        public BaseSocketAgent(string serverName, List<int> portNumbers)
        {
            _ServerName = serverName;
            _PortNumbers = portNumbers;
            _SocketState = new SocketState();
        }

        /// <summary>
        /// Socket, disposed-object and invalid-operation errors are logged rather than thrown, so
        /// callers must check _IsConnectSuccessful afterwards. A server name that is not an IP
        /// literal makes GetRemoteEndpoint throw, and that escapes.
        /// </summary>
        public void Connect()
        {
            try
            {
                // Each attempt starts as a failure; only a connect that goes through sets it true.
                _IsConnectSuccessful = false;
                if (!_IsPortIdentified)
                {
                    IdentifyPortAndConnect();
                }
                else
                {
                    // The endpoint only supplies the address family; the connect itself goes by
                    // server name and port.
                    _RemoteEndpoint = GetRemoteEndpoint(_ServerName, _PortNumber);
                    // The dropped or failed socket this one replaces is closed first.
                    if (_Socket != null)
                    {
                        _Socket.Close();
                    }
                    _Socket = new Socket(_RemoteEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // Both kernel buffers match SocketState.BufferSize, the size of every read
                    // posted below.
                    _Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, SocketState.BufferSize);
                    _Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, SocketState.BufferSize);
                    _Socket.Connect(_ServerName, _PortNumber);
                    TraceLogger.Log(string.Format("Connected to socket server Server:{0} ,Port:{1}", _ServerName, _PortNumber), _TraceCategoryName,
                       Common.Entry.ToString());
                    _IsConnectSuccessful = true;
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                _IsConnectSuccessful = false;
                TraceLogger.Log(string.Format("Error wile connecting to socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, objectDisposedException.Message, objectDisposedException.StackTrace), _TraceCategoryName,
                      Common.Entry.ToString());
            }
            catch (InvalidOperationException invalidOperationException)
            {
                _IsConnectSuccessful = false;
                TraceLogger.Log(string.Format("Error wile connecting to socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, invalidOperationException.Message, invalidOperationException.StackTrace), _TraceCategoryName,
                      Common.Entry.ToString());
            }
            catch (SocketException soketException)
            {
                _IsConnectSuccessful = false;
                TraceLogger.Log(string.Format("Error wile connecting to socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, soketException.Message, soketException.StackTrace), _TraceCategoryName,
                      Common.Entry.ToString());
            }
        }

        /// <summary>
        /// Returns true only when shutdown and close both succeed. It needs a non-null _Socket;
        /// after a successful call the field is null, so the next SendRequest builds a new socket
        /// through Connect.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                _Socket.Shutdown(SocketShutdown.Both);
                _Socket.Close();
                _Socket = null;
                TraceLogger.Log(string.Format("Disconnecting from socket server Server:{0} ,Port:{1}", _ServerName, _PortNumber), _TraceCategoryName,
                       Common.Exit.ToString());
                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                // The socket was already closed; _Socket keeps the old object, and SendRequest
                // later replaces it because it is no longer connected.
                TraceLogger.Log(string.Format("Error wile disconnecting to socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, objectDisposedException.Message, objectDisposedException.StackTrace), _TraceCategoryName,
                      Common.Exit.ToString());
                return false;
            }
            catch (SocketException soketException)
            {
                // Shutdown fails on a reset or dropped connection; the socket is closed anyway.
                _Socket.Close();
                TraceLogger.Log(string.Format("Error wile disconnecting to socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, soketException.Message, soketException.StackTrace), _TraceCategoryName,
                      Common.Exit.ToString());
                return false;
            }
        }

        /// <summary>
        /// Throws a Connection exception if no connection can be made and a Send exception if the
        /// send fails, except for video agents, which return quietly. For a live-preview request it
        /// also waits for the reply path; for any other type it returns once the read has been
        /// posted.
        /// </summary>
        public void SendRequest(SocketMessage message)
        {
            if (message.IsRequest)
            {
                // The mapping is stored before any connect or send, so it is in place before a
                // reply can arrive.
                Peltevel.Gov.OBBERIA.EC.Messages.CorrelationIDDictionary.Add(message.CorrelationID, message.MessageType);
            }

            if (_Socket == null || !_Socket.Connected)
            {
                Connect();
                if (!_IsConnectSuccessful)
                {
                    // The flag is put back to true before throwing; Connect clears it again at its
                    // start, so the next call reports its own attempt.
                    _IsConnectSuccessful = true;
                    throw new SocketAgentException(_ServerName, _PortNumber, AgentExceptionType.Connection);
                }
            }

            // Each call gets its own state and event, so this call's callbacks release only this
            // caller.
            SocketState socketState = new SocketState();
            socketState.Socket = _Socket;
            socketState.SendBuffer = message.Message;
            socketState.ThreadNotifyingEvent = new ManualResetEvent(false);
            socketState.ThreadNotifyingEvent.Reset();

            _Socket.BeginSend(socketState.SendBuffer, 0, socketState.SendBuffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), socketState);
            // SendCallback catches every exception and always sets the event, so this wait ends
            // whether the send succeeded or failed.
            socketState.ThreadNotifyingEvent.WaitOne();

            if (!_IsSendSuccessful)
            {
                // The flag is put back to true so that the next send starts from success;
                // SendCallback overwrites it anyway.
                _IsSendSuccessful = true;
                if (this is VideoSocketAgent)
                {
                    return;
                }
                throw new SocketAgentException(_ServerName, _PortNumber, AgentExceptionType.Send);
            }

            // For live preview the caller waits here until ReadCallback signals, either on a
            // complete message for video agents, on a closed socket or stream, or on a read error
            // for video agents.
            if (message.MessageType == MessageType.MdmRequestLivePreview && _Socket != null)
            {
                // The send's event is done with; the read gets its own, freed once signalled.
                socketState.ThreadNotifyingEvent.Close();
                socketState.ThreadNotifyingEvent = new ManualResetEvent(false);
                socketState.ThreadNotifyingEvent.Reset();
                _Socket.BeginReceive(socketState.ReadBuffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), socketState);
                socketState.ThreadNotifyingEvent.WaitOne();
                socketState.ThreadNotifyingEvent.Close();
            }
            else
            {
                // Nobody waits on this read; the reply is handled later by ReadCallback on an I/O
                // thread while SendRequest returns.
                _Socket.BeginReceive(socketState.ReadBuffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), socketState);
                // This is set to true here because we need to wait until read completes for SendRequest type of calls
                // Where as for Live Preview Operation, SendRequest shd return but should make sure that the EndCall is Successful
                // Only in such cases return value of SendRequest can be relied
                _IsReceiveSuccessful = true;
            }

            if (!_IsReceiveSuccessful)
            {
                _IsReceiveSuccessful = true;
            }
        }

        /// <summary>
        /// Completion for an asynchronous connect: it records the outcome in _IsConnectSuccessful
        /// and always sets the shared static event.
        /// </summary>
        protected void ConnectCallback(IAsyncResult ar)
        {
            SocketState socketState = (SocketState)ar.AsyncState;

            try
            {
                socketState.Socket.EndConnect(ar);
                _IsConnectSuccessful = true;
            }
            catch (ObjectDisposedException)
            {
                _IsConnectSuccessful = false;
            }
            catch (SocketException)
            {
                _IsConnectSuccessful = false;
            }

            _ConnectDone.Set();
        }

        /// <summary>
        /// Any exception from EndSend counts as a failed send, and the event is set on every path.
        /// </summary>
        protected void SendCallback(IAsyncResult ar)
        {
            SocketState socketState = (SocketState)ar.AsyncState;

            try
            {
                socketState.Socket.EndSend(ar);
                _IsSendSuccessful = true;
            }
            catch (ObjectDisposedException)
            {
                _IsSendSuccessful = false;
            }
            catch (SocketException)
            {
                _IsSendSuccessful = false;
            }
            catch (Exception)
            {
                _IsSendSuccessful = false;
            }
            socketState.ThreadNotifyingEvent.Set();
        }

        /// <summary>
        /// Each completion either ends the read loop by releasing the waiter, posts the next read
        /// on the same state when the message is incomplete, or queues a complete message. After
        /// that, video agents release the waiter, XmlSocketAgent and non-VDM
        /// DeviceManagerSocketAgent keep reading with a fresh state, and other agents stop reading
        /// until the next SendRequest.
        /// </summary>
        protected virtual void ReadCallback(IAsyncResult ar)
        {
            SocketState socketState = (SocketState)ar.AsyncState;
            int bytesRead = 0;
            // A read counts as successful until the catch block below runs.
            _IsReceiveSuccessful = true;

            try
            {
                // On a disconnected socket EndReceive is not called; the waiter is released and
                // the loop ends.
                if (socketState.Socket.Connected)
                {
                    bytesRead = socketState.Socket.EndReceive(ar);
                }
                else
                {
                    socketState.ThreadNotifyingEvent.Set();
                    return;
                }

                // Zero bytes means the peer closed the stream, so no new read is posted, the waiter
                // is released and the receive loop ends here.
                if (bytesRead > 0)
                {
                    byte[] messageBytes = null;
                    // The reader gets the byte count and the state that holds ReadBuffer, and
                    // returns a complete message or null.
                    messageBytes = Reader.ParseRequest(bytesRead, socketState);
                    if (messageBytes != null)
                    {
                        // Processing is queued so the read loop is not held up, which means
                        // several messages can be processed at the same time and finish in any
                        // order.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessMessage), messageBytes);
                        if (this is VideoSocketAgent)
                        {
                            socketState.ThreadNotifyingEvent.Set();
                        }
                        if (this is XmlSocketAgent || (this is DeviceManagerSocketAgent && !_IsVDM))
                        {
                            // This state has no ThreadNotifyingEvent, so a later zero-byte read on
                            // it signals nobody, because of the null check below.
                            SocketState tempSocketState = new SocketState();
                            tempSocketState.Socket = _Socket;
                            tempSocketState.Socket.BeginReceive(tempSocketState.ReadBuffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), tempSocketState);
                        }
                    }
                    else
                    {
                        // When the message is incomplete, the same state is read into again, so
                        // whatever the reader kept in it carries over to the next chunk.
                        socketState.Socket.BeginReceive(socketState.ReadBuffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), socketState);
                    }
                }
                else if (socketState.ThreadNotifyingEvent != null)
                {
                    socketState.ThreadNotifyingEvent.Set();
                }
            }
            catch (Exception exception)
            {
                // Any exception ends the loop, including one from a null Reader. Only video agents
                // release the waiter here; for other agents the failure is only logged.
                _IsReceiveSuccessful = false;
                if (this is VideoSocketAgent)
                {
                    socketState.ThreadNotifyingEvent.Set();
                    TraceLogger.Log(string.Format("Error while reading message on video socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, exception.Message, exception.StackTrace), _TraceCategoryName,
                            Common.Error.ToString());
                }
                else
                {
                    TraceLogger.Log(string.Format("Error while reading message on socket Server:{0} ,Port:{1}, Exception:{2}, {3}", _ServerName, _PortNumber, exception.Message, exception.StackTrace), _TraceCategoryName,
                            Common.Error.ToString());
                }
            }
        }

        protected void ProcessMessage(object state)
        {
            // Adapts the abstract byte-array handler to the object-taking WaitCallback signature.
            ProcessMessage((byte[])state);
        }

        private IPEndPoint GetRemoteEndpoint(string serverName, int portNo)
        {
            // The server name must be an IP literal; a host name makes Parse throw a
            // FormatException.
            IPAddress ipAddress = IPAddress.Parse(serverName);
            IPEndPoint remoteEndpoint = new IPEndPoint(ipAddress, portNo);

            return remoteEndpoint;
        }

        private void IdentifyPortAndConnect()
        {
            // For example, with ports 5000, 5001 and 5002: 5000 refuses, 5001 accepts, so
            // _PortNumber becomes 5001 and 5002 is never tried. If every port refuses, the last
            // refusal is rethrown. Any other socket error is rethrown at once and the remaining
            // ports are skipped.
            for (int counter = 0; counter < _PortNumbers.Count; counter++)
            {
                _RemoteEndpoint = GetRemoteEndpoint(_ServerName, _PortNumbers[counter]);
                // A fresh socket is made for every port, because a socket whose connect failed is
                // closed in the catch block and cannot be reused.
                _Socket = new Socket(_RemoteEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, SocketState.BufferSize);
                _Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, SocketState.BufferSize);
                try
                {
                    _Socket.Connect(_ServerName, _PortNumbers[counter]);
                    // Only a successful connect records the port and marks the search as done.
                    _SocketState.Socket = _Socket;
                    _PortNumber = _PortNumbers[counter];
                    _IsConnectSuccessful = true;
                    _IsPortIdentified = true;
                    TraceLogger.Log(string.Format("Connected to socket server Server:{0} ,Port:{1}", _ServerName, _PortNumber), _TraceCategoryName, Common.Entry.ToString());
                    break;
                }
                catch (SocketException soketException)
                {
                    _Socket.Close();
                    if (soketException.SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        if (counter == (_PortNumbers.Count - 1))
                        {
                            // The exception is rethrown before _PortNumber is updated, so
                            // Connect's log line shows the port value from before the search.
                            throw;
                        }
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }
    }
