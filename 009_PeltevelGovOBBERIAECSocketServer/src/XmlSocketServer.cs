/*
 * Decodes each whole message that the base server hands over as ASCII XML, reads its message type
 * and raises the matching event on the thread-pool thread that the base class runs it on, so
 * handlers for several messages may run at the same time. Command requests are deserialized as
 * DeviceCommandRequest, and their RequestId is stored with the sending client. A later Send whose
 * CorrelationID is that id then goes back to that client alone. The capture-complete reply is
 * raised without being stored.
 */
namespace Peltevel.Gov.OBBERIA.EC.SocketServer
{
    using System.Net.Sockets;
    using System.Text;

    using Peltevel.Gov.OBBERIA.EC.Messages;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
    using Peltevel.Gov.OBBERIA.EC.SocketServer.Delegates;
    using Peltevel.Gov.OBBERIA.EC.Utilities;

    /// <summary>
    /// Server for a device's XML commands: each command request and the reply to the
    /// capture-complete event raises its own event.
    /// </summary>
    public class XmlSocketServer : BaseSocketServer
    {
        public event DeviceCommandRequestHandler OnSubscriptionRequest;
        public event DeviceCommandRequestHandler OnStartCaptureRequest;
        public event DeviceCommandRequestHandler OnForceCaptureRequest;
        public event DeviceCommandRequestHandler OnStopCaptureRequest;
        public event DeviceEventResponseHandler OnCaptureCompleteResponse;

        public XmlSocketServer(int portNo)
            : base(portNo)
        {
            // Set in the constructor so the reader is in place before Start lets any client be
            // read, since the base reading loop calls Reader.ParseRequest to split the stream into
            // whole messages.
            Reader = new XmlSocketReader();
        }

        protected override void ProcessMessage(byte[] messageBytes, Socket client)
        {
            // Encoding.ASCII turns any byte above 127 into '?', so only 7-bit XML comes through
            // unchanged.
            string message = Encoding.ASCII.GetString(messageBytes);
            MessageType messageType = MessageUtility.GetXmlMessageType(message);
            switch (messageType)
            {
                case MessageType.DeviceSubscriptionRequest:
                    RaiseCommand(OnSubscriptionRequest, message, client);
                    break;
                case MessageType.DeviceStartCaptureRequest:
                    RaiseCommand(OnStartCaptureRequest, message, client);
                    break;
                case MessageType.DeviceForceCaptureRequest:
                    RaiseCommand(OnForceCaptureRequest, message, client);
                    break;
                case MessageType.DeviceStopCaptureRequest:
                    RaiseCommand(OnStopCaptureRequest, message, client);
                    break;
                case MessageType.DeviceCaptureCompleteEventResponse:
                    // A message that fails to deserialize throws out to the base HandleMessage,
                    // which logs it, and no event is raised.
                    DeviceEventResponse eventResponse = MessageSerializer.Deserialize<DeviceEventResponse>(message);
                    if (OnCaptureCompleteResponse != null)
                    {
                        OnCaptureCompleteResponse(eventResponse);
                    }
                    break;
                default:
                    // Unhandled types are only logged, and nothing is sent back, so a client
                    // waiting on such a request gets no reply.
                    TraceLogger.Log(string.Format("Event not raised by the XmlSocketServer.ProcessMessage() for MessageType:{0}", messageType), _TraceCategoryName, Common.ProcessMessage.ToString());
                    break;
            }
        }

        private void RaiseCommand(DeviceCommandRequestHandler handler, string message, Socket client)
        {
            DeviceCommandRequest request = MessageSerializer.Deserialize<DeviceCommandRequest>(message);
            // The id is stored before the handler runs, so a response sent from inside the handler
            // already finds its client. A null RequestId is skipped, and Send then broadcasts that
            // response to every client.
            RememberRequester(request.RequestId, client);
            if (handler != null)
            {
                handler(request);
            }
        }
    }
}
