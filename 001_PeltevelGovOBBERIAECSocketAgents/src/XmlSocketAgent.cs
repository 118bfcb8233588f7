/*
 * Turns each complete message received from the server into a typed message object and hands it to
 * subscribers. The constructor passes the server name and port to the base agent and installs an
 * XML reader. ProcessMessage decodes the bytes as ASCII and asks MessageUtility for the XML
 * message type. It then deserializes the text into the class for that type and raises the one
 * matching event. Unknown types, and messages whose event has no subscriber, end there without
 * being passed on.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

using Peltevel.Gov.OBBERIA.EC.SocketAgents.Delegates;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
using Peltevel.Gov.OBBERIA.EC.Utilities;

namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    public class XmlSocketAgent : BaseSocketAgent
    {
       
        #region Event Declarations Responses

        /// <summary>
        /// The first four events share the DeviceCommandResponse type, and only the message type
        /// decides which one fires; a null event field means nobody has subscribed.
        /// </summary>
        public event DeviceCommandResponseHandler OnSubscriptionResponse;        
        public event DeviceCommandResponseHandler OnStartCaptureResponse;        
        public event DeviceCommandResponseHandler OnForceCaptureResponse;       
        public event DeviceCommandResponseHandler OnStopCaptureResponse;
        public event DeviceEventRequestHandler OnCaptureCompleteEventRequest;
        public event DeviceEventRequestHandler OnDetectionEventRequest;

        #endregion Event Declarations
      
        public XmlSocketAgent(String serverName, Int32 portNo)
            : base(serverName, portNo)
        {         
            // The agent only supplies the reader; the server name and port are handled by the base
            // constructor.
            Reader = new XmlSocketReader();            
        }

        /// <summary>
        /// Processes message and raises appropriate event
        /// </summary>
        /// <param name="messageBytes">contains complete message bytes sent from server</param>
        protected override void ProcessMessage(byte[] messageBytes)
        {
            String message = String.Empty;
            try
            {
                // ASCII decoding turns every byte above 0x7F into '?', so non-ASCII characters in
                // the XML are altered before type detection and deserialization.
                message = Encoding.ASCII.GetString(messageBytes);
                // The type has to be known first because it decides which class the text is
                // deserialized into.
                MessageType messageType = MessageUtility.GetXmlMessageType(message);
                switch (messageType)
                {                    
                    case MessageType.DeviceSubscriptionResponse:
                        DeviceCommandResponse deviceSubscriptionResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(message);
                        // Deserialization runs even when nobody is subscribed, so a malformed
                        // message is still caught and logged.
                        if (OnSubscriptionResponse != null)
                            OnSubscriptionResponse(deviceSubscriptionResponse);
                        break;
                    case MessageType.DeviceStartCaptureResponse:
                        DeviceCommandResponse startCaptureResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(message);
                        if (OnStartCaptureResponse != null)
                            OnStartCaptureResponse(startCaptureResponse);
                        break;
                    case MessageType.DeviceForceCaptureResponse:
                        DeviceCommandResponse forceCaptureResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(message);
                        if (OnForceCaptureResponse != null)
                            OnForceCaptureResponse(forceCaptureResponse);
                        break;
                    case MessageType.DeviceStopCaptureResponse:
                        DeviceCommandResponse stopCaptureResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(message);
                        if (OnStopCaptureResponse != null)
                            OnStopCaptureResponse(stopCaptureResponse);
                        break;
                    case MessageType.DeviceCaptureCompleteEventRequest:
                        // Capture-complete and detection messages are requests from the device
                        // rather than command responses, so they deserialize as
                        // DeviceEventRequest.
                        DeviceEventRequest captureRequest = MessageSerializer.Deserialize<DeviceEventRequest>(message);
                        if (OnCaptureCompleteEventRequest != null)
                            OnCaptureCompleteEventRequest(captureRequest);
                        break;
                    case MessageType.DeviceDetectionEventRequest:
                        DeviceEventRequest detectionRequest = MessageSerializer.Deserialize<DeviceEventRequest>(message);
                        if (OnDetectionEventRequest != null)
                            OnDetectionEventRequest(detectionRequest);
                        break;
                    default:
                        // Unrecognized types are logged at Info level, not as errors, and nothing
                        // is thrown.
                        TraceLogger.Log(String.Format("Event not raised by the XMLSocketAgent.ProcessMessage() for MessageType:{0}", messageType), _TraceCategoryName, Utilities.Common.Info.ToString());
                        break;
                }
                // This runs for every type, including the default branch, and only after the
                // subscriber returns; if a handler throws, it is skipped.
                TraceLogger.Log(String.Format("XMLSocketAgent.ProcessMessage() successfully processed MessageType:{0}", messageType), _TraceCategoryName, Utilities.Common.Info.ToString());
            }

            catch (Exception exp)
            {
                // Any failure here, including an exception thrown by a subscriber, is logged and
                // swallowed so the receive loop keeps running; its message and stack trace are
                // logged as an error.
                TraceLogger.Log(String.Format("Error while processing XML message Exception:{0}, {1} in XMLSocketAgent.ProcessMessage()", exp.Message, exp.StackTrace), _TraceCategoryName, Utilities.Common.Error.ToString());
            }
        }
    }
}
