using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ALTELIO.MobileEyes.VendorDeviceManager.Iris;
using libMobileEyes.Net;
using log4net;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Entities;
using Peltevel.Gov.OBBERIA.EC.SocketAgents;

namespace ALTELIO.MobileEyes.VendorDeviceManager
{
    /// <summary>
    /// Arrival and removal notices share the DeviceManagerEventRequest payload, so handlers tell
    /// events apart by delegate type.
    /// </summary>
    public delegate void DeviceArrivalEventRequestHandler(DeviceManagerEventRequest deviceArrival);
    public delegate void DeviceRemovalEventRequestHandler(DeviceManagerEventRequest deviceRemoval);

    /// <summary>
    /// Joins the device objects to the Device Manager: shakes hands with it, keeps the link alive
    /// with pings, and passes the devices' arrival and removal on to it. A send or a ping that gets
    /// no answer raises LostDMConnection.
    /// </summary>
    public class VDMManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(VDMManager));

        // A reply slower than this counts as no answer.
        private const int _ResponseTimeout = 5000;
        // The service pings in a loop with no pause of its own, so each ping waits this long first.
        private const int _PingInterval = 1000;

        private readonly DeviceManagerSocketAgent _DeviceManagerAgent;
        private readonly object _SendLock = new object();
        private readonly ManualResetEvent _ResponseEvent = new ManualResetEvent(false);
        private string _AwaitedRequestId;
        private bool _Connected;

        private IrisDeviceObject _IrisDevice;

        public event EventHandler LostDMConnection;
        public event DeviceChangedCallBack DeviceChangedHandler;

        /// <summary>
        /// The Device Manager's address and its candidate ports come from app settings.
        /// </summary>
        public VDMManager()
        {
            string serverName = ConfigurationManager.AppSettings["DeviceManagerServerName"];
            List<int> ports = ConfigurationManager.AppSettings["DeviceManagerPorts"].Split(',').Select(port => Convert.ToInt32(port.Trim())).ToList();

            _DeviceManagerAgent = new DeviceManagerSocketAgent(serverName, ports);
            _DeviceManagerAgent.OnHandshakeEventResponse += DeviceManagerResponse;
            _DeviceManagerAgent.OnPingEventResponse += DeviceManagerResponse;
            _DeviceManagerAgent.OnDeviceArrivalEventResponse += DeviceManagerResponse;
            _DeviceManagerAgent.OnDeviceRemovalEventResponse += DeviceManagerResponse;
        }

        /// <summary>
        /// Creates the iris device object, which starts its socket servers and the camera.
        /// </summary>
        public void StartDeviceObjects()
        {
            _IrisDevice = new IrisDeviceObject();
            _IrisDevice.OnDeviceArrivalEventRequest += deviceArrival => SendDeviceEvent(deviceArrival, MessageType.VDMArrivalEventRequest);
            _IrisDevice.OnDeviceRemovalEventRequest += deviceRemoval => SendDeviceEvent(deviceRemoval, MessageType.VDMRemovalEventRequest);
            _IrisDevice.DeviceChangedHandler += deviceChanged =>
            {
                if (DeviceChangedHandler != null)
                {
                    DeviceChangedHandler(deviceChanged);
                }
            };
        }

        public bool HandshakeWithDeviceManager()
        {
            var handshake = new DeviceManagerEventRequest { RequestId = Guid.NewGuid().ToString(), HandShake = new DeviceManagerEventRequestHandShake() };
            _Connected = SendAndWait(handshake, MessageType.VDMHandShakeEventRequest);
            log.Debug("Handshake with the Device Manager: " + (_Connected ? "answered" : "no answer"));
            return _Connected;
        }

        /// <summary>
        /// Announces a camera that was connected before the handshake.
        /// </summary>
        public void IrisDevicePoll()
        {
            if (_IrisDevice != null && _IrisDevice.DeviceConnected())
            {
                _IrisDevice.SendCameraArrivalEvent();
            }
        }

        public void SendPingSignal()
        {
            Thread.Sleep(_PingInterval);
            var ping = new DeviceManagerEventRequest { RequestId = Guid.NewGuid().ToString(), Ping = new DeviceManagerEventRequestPing() };
            if (!SendAndWait(ping, MessageType.VDMPingEventRequest))
            {
                RaiseLostDMConnection();
            }
        }

        /// <summary>
        /// Shuts the device down, which sends its removal while the link is still up, then closes
        /// the link.
        /// </summary>
        public void Shutdown()
        {
            if (_IrisDevice != null)
            {
                _IrisDevice.ShutdownDevice();
            }
            CloseLink();
        }

        /// <summary>
        /// Arrivals and removals before a handshake are dropped: IrisDevicePoll announces the
        /// camera once the link is up.
        /// </summary>
        private void SendDeviceEvent(DeviceManagerEventRequest deviceEvent, MessageType messageType)
        {
            if (!_Connected)
            {
                log.Debug(messageType + " not sent: no Device Manager connection");
                return;
            }
            if (!SendAndWait(deviceEvent, messageType))
            {
                RaiseLostDMConnection();
            }
        }

        /// <summary>
        /// Sends one request and waits for the Device Manager's reply under its RequestId; one
        /// request is outstanding at a time.
        /// </summary>
        private bool SendAndWait(DeviceManagerEventRequest request, MessageType messageType)
        {
            lock (_SendLock)
            {
                _AwaitedRequestId = request.RequestId;
                _ResponseEvent.Reset();
                try
                {
                    _DeviceManagerAgent.SendRequest(new SocketMessage
                    {
                        IsRequest = true,
                        MessageType = messageType,
                        CorrelationID = request.RequestId,
                        Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(request))
                    });
                }
                catch (SocketAgentException exception)
                {
                    log.Debug(string.Format("{0} not sent: {1}", messageType, exception.Reason));
                    return false;
                }
                return _ResponseEvent.WaitOne(_ResponseTimeout);
            }
        }

        private void DeviceManagerResponse(DeviceManagerEventResponse response)
        {
            if (response.RequestId == _AwaitedRequestId)
            {
                _ResponseEvent.Set();
            }
        }

        /// <summary>
        /// Closes the dead link, so the next handshake connects anew.
        /// </summary>
        private void RaiseLostDMConnection()
        {
            CloseLink();
            if (LostDMConnection != null)
            {
                LostDMConnection(this, EventArgs.Empty);
            }
        }

        private void CloseLink()
        {
            _Connected = false;
            if (_DeviceManagerAgent.Socket != null)
            {
                _DeviceManagerAgent.Disconnect();
            }
        }
    }
}
