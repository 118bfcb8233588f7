using System;
using System.Collections.Generic;
using System.Text;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Utilities;
using Peltevel.Gov.OBBERIA.EC.SocketAgents.Delegates;

namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// This class implements the Socket Client which listens to the various events & responses
    /// sent by the VDM Socket Server. 
    /// </summary>
    public class DeviceManagerSocketAgent : BaseSocketAgent
    {
        #region Delegates
        /// <summary>
        /// This delegate is for the Devices Info Command Response.
        /// </summary>
        /// <param name="response">
        /// The devices info command response message.
        /// </param>
        public delegate void DevicesInfoCommandResponseHandler(ClientCommandResponse response);
        #endregion

        #region Event Definitions
        /// <summary>
        /// DevicesInfoCommandResponse Event is fired when a response of type
        /// ClientCommandResponse is received from the VDM Socket Server.
        /// </summary>
        public event DevicesInfoCommandResponseHandler OnDevicesInfoCommandResponse;

        /// <summary>
        /// VDMHandShakeEventResponse Event is fired when a response of type VDMHandShakeEventResponse is 
        /// received from the VDM Socket Server.
        /// </summary>
        public event DeviceManagerEventResponseHandler OnHandshakeEventResponse;

        /// <summary>
        /// VDMPingEventResponse Event is fired when a response of type VDMPingEventResponse is 
        /// received from the VDM Socket Server.
        /// </summary>
        public event DeviceManagerEventResponseHandler OnPingEventResponse;

        /// <summary>
        /// ArrivalEventRequest Event is fired when an Event Request of type 
        /// VDMArrivalEventRequest is received by the VDM Client.
        /// </summary>
        public event DeviceManagerEventRequestHandler OnDeviceArrivalEventRequest;

        /// <summary>
        /// ArrivalEventResponse Event is fired when a response of type VDMArrivalEventResponse is received from the 
        /// VDM Socket Server.
        /// </summary>
        public event DeviceManagerEventResponseHandler OnDeviceArrivalEventResponse;

        /// <summary>
        /// RemovalEventRequest Event is fired when an Event Request of type 
        /// VDMRemovalEventRequest is received by the VDM Client.
        /// </summary>
        public event DeviceManagerEventRequestHandler OnDeviceRemovalEventRequest;

        /// <summary>
        /// RemovalEventResponse Event is fired when a response of type VDMRemovalEventResponse is received from the 
        /// VDM Socket Server.
        /// </summary>
        public event DeviceManagerEventResponseHandler OnDeviceRemovalEventResponse;
        #endregion

        #region Constructor

        /// <summary>
        /// This constructor is used to supply server name and the connection port number.
        /// </summary>
        /// <param name="serverName">
        /// Name of the Server  to which client needs to connect to.
        /// </param>
        /// <param name="portNo">
        /// Port Number to be used to connect to the server. 
        /// </param>
        public DeviceManagerSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
            // We need to use the XML reader for this connection.
            this.Reader = new XmlSocketReader();
        }

        /// <summary>
        /// This constructor is used to supply server name and connection port numbers.
        /// </summary>
        /// <param name="serverName">
        /// Name of the Server  to which client needs to connect to.
        /// </param>
        /// <param name="portNumbers">
        /// Port Numbers to be used to connect to the server.
        /// </param>
        public DeviceManagerSocketAgent(string serverName, List<int> portNumbers)
            : base(serverName, portNumbers)
        {
            // We need to use the XML reader for this connection.
            this.Reader = new XmlSocketReader();
        }
        #endregion

        #region ProcessMessage

        /// <summary>
        /// This function is used to decode an incoming message from the Socket Server and 
        /// then to raise an event based on the decoded message.
        /// </summary>
        /// <param name="messageBytes">Message sent by the Socket Server.</param>
        protected override void ProcessMessage(byte[] messageBytes)
        {
            // Start with an empty string.
            string message = string.Empty;
            // Every failure, whether in decoding, deserializing or inside a subscriber's handler,
            // is caught and only logged, with its message and stack trace, as an error, so a bad
            // message never escapes to the receive loop and no event is raised for it.
            try
            {
                // Convert message bytes to string.
                message = Encoding.ASCII.GetString(messageBytes);

                // The message type is read from the XML text before any typed deserialization, so
                // the switch picks the target class. A type with no case here falls to the default
                // branch and is logged without raising an event.
                MessageType messageType = MessageUtility.GetXmlMessageType(message);
                // Every branch follows the same order: set _IsVDM, deserialize, then raise the
                // event. The flag is therefore already updated for this message when a handler
                // runs, even if deserialization then throws.
                switch (messageType)
                {
                    case MessageType.ClientCommandResponse:
                        // _IsVDM is false for the devices info response and for the arrival and
                        // removal requests, and true for every VDM event response. Keep this split
                        // when adding a case.
                        this._IsVDM = false;
                        // If deserialization throws, the event is skipped and the flag set above
                        // stays changed.
                        ClientCommandResponse devicesInfoResponse = MessageSerializer.Deserialize<ClientCommandResponse>(message);
                        // The event is raised only when at least one handler is subscribed. A
                        // message with no subscriber is still parsed and still logged as
                        // processed.
                        if (this.OnDevicesInfoCommandResponse != null)
                        {
                            OnDevicesInfoCommandResponse(devicesInfoResponse);
                        }
                        break;
                    // Handshake and ping responses share the DeviceManagerEventResponse class and
                    // differ only in which event is raised.
                    case MessageType.VDMHandShakeEventResponse:
                        this._IsVDM = true;
                        DeviceManagerEventResponse vdmHandShakeEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(message);
                        if (this.OnHandshakeEventResponse != null)
                        {
                            OnHandshakeEventResponse(vdmHandShakeEventResponse);
                        }
                        break;
                    case MessageType.VDMPingEventResponse:
                        this._IsVDM = true;
                        DeviceManagerEventResponse vdmPingEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(message);
                        if (this.OnPingEventResponse != null)
                        {
                            OnPingEventResponse(vdmPingEventResponse);
                        }
                        break;
                    // Arrival and removal come in two forms. The request forms deserialize to
                    // DeviceManagerEventRequest and clear _IsVDM. The response forms deserialize
                    // to DeviceManagerEventResponse and set it.
                    case MessageType.VDMArrivalEventRequest:
                        this._IsVDM = false;
                        DeviceManagerEventRequest vdmArrivalEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);
                        if (this.OnDeviceArrivalEventRequest != null)
                        {
                            OnDeviceArrivalEventRequest(vdmArrivalEventRequest);
                        }
                        break;
                    case MessageType.VDMArrivalEventResponse:
                        this._IsVDM = true;
                        DeviceManagerEventResponse vdmArrivalEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(message);
                        if (this.OnDeviceArrivalEventResponse != null)
                        {
                            OnDeviceArrivalEventResponse(vdmArrivalEventResponse);
                        }
                        break;
                    case MessageType.VDMRemovalEventRequest:
                        this._IsVDM = false;
                        DeviceManagerEventRequest vdmRemovalEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);
                        if (this.OnDeviceRemovalEventRequest != null)
                        {
                            OnDeviceRemovalEventRequest(vdmRemovalEventRequest);
                        }
                        break;
                    case MessageType.VDMRemovalEventResponse:
                        this._IsVDM = true;
                        DeviceManagerEventResponse vdmRemovalEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(message);
                        if (this.OnDeviceRemovalEventResponse != null)
                        {
                            OnDeviceRemovalEventResponse(vdmRemovalEventResponse);
                        }
                        break;
                    default:
                        TraceLogger.Log(string.Format(
                            "Event not raised by the DevicemanagerSocketAgent.ProcessMessage() for Message Type:{0}",
                            messageType), _TraceCategoryName, Common.Information.ToString());
                        break;
                }

                // This is logged for every type that reaches here, including the default branch,
                // so "successfully processed" does not mean an event was raised.
                TraceLogger.Log(string.Format(
                    "DeviceManagerSocketAgent.ProcessMessage() successfully processed MessageType:{0}", messageType),
                    _TraceCategoryName, Common.Information.ToString());
            }
            catch (Exception exp)
            {
                TraceLogger.Log(
                   string.Format("Error while processing XML message Exception:{0}, {1} in DeviceManagerSocketAgent.ProcessMessage()",
                                  exp.Message, exp.StackTrace), _TraceCategoryName, Common.Error.ToString());
            }
        }
        #endregion
    }
}
