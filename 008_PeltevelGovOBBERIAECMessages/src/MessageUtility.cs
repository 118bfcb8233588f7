using System.Collections.Generic;
using System.Xml;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// Reads the kind of an XML message from its text.
    /// </summary>
    public static class MessageUtility
    {
        /// <summary>
        /// Kinds told by the root element, or by the root and the first child that names the
        /// command or event.
        /// </summary>
        private static readonly Dictionary<string, MessageType> _Types = new Dictionary<string, MessageType>
        {
            { "DeviceCommandRequest/Subscribe", MessageType.DeviceSubscriptionRequest },
            { "DeviceCommandRequest/StartCapture", MessageType.DeviceStartCaptureRequest },
            { "DeviceCommandRequest/ForceCapture", MessageType.DeviceForceCaptureRequest },
            { "DeviceCommandRequest/StopCapture", MessageType.DeviceStopCaptureRequest },
            { "DeviceEventRequest/CaptureComplete", MessageType.DeviceCaptureCompleteEventRequest },
            { "DeviceEventRequest/Detection", MessageType.DeviceDetectionEventRequest },
            { "DeviceEventResponse", MessageType.DeviceCaptureCompleteEventResponse },
            { "DeviceManagerEventRequest/HandShake", MessageType.VDMHandShakeEventRequest },
            { "DeviceManagerEventRequest/Ping", MessageType.VDMPingEventRequest },
            { "DeviceManagerEventRequest/Arrival", MessageType.VDMArrivalEventRequest },
            { "DeviceManagerEventRequest/Removal", MessageType.VDMRemovalEventRequest },
            { "ClientCommandRequest", MessageType.ClientCommandRequest },
            { "ClientCommandResponse", MessageType.ClientCommandResponse }
        };

        /// <summary>
        /// Name of the first element past any declaration, comment or doctype. The buffer may end
        /// inside the message, or inside the name itself; an empty string when no element has
        /// begun.
        /// </summary>
        public static string GetRootNode(string message)
        {
            int start = message.IndexOf('<');
            while (start >= 0 && start + 1 < message.Length && (message[start + 1] == '?' || message[start + 1] == '!'))
            {
                int close = message.IndexOf('>', start);
                start = close < 0 ? -1 : message.IndexOf('<', close);
            }
            if (start < 0)
            {
                return string.Empty;
            }

            int end = start + 1;
            while (end < message.Length && !char.IsWhiteSpace(message[end]) && message[end] != '>' && message[end] != '/')
            {
                end++;
            }
            return message.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// Types a whole XML message. Command responses and Device Manager responses share one
        /// class each, so they take the type of the request sent under their RequestId.
        /// </summary>
        public static MessageType GetXmlMessageType(string message)
        {
            var document = new XmlDocument();
            document.LoadXml(message);
            XmlElement root = document.DocumentElement;

            MessageType messageType;
            foreach (XmlNode child in root.ChildNodes)
            {
                if (_Types.TryGetValue(root.LocalName + "/" + child.LocalName, out messageType))
                {
                    return messageType;
                }
            }

            if (root.LocalName == "DeviceCommandResponse" || root.LocalName == "DeviceManagerEventResponse")
            {
                XmlElement requestId = root["RequestId"];
                MessageType request = CorrelationIDDictionary.Correlate(requestId == null ? null : requestId.InnerText);
                // Only a paired request has a response, one value after it.
                return request >= 0 && request < MessageType.DeviceDetectionEventRequest && (int)request % 2 == 0
                    ? request + 1 : MessageType.Unknown;
            }

            return _Types.TryGetValue(root.LocalName, out messageType) ? messageType : MessageType.Unknown;
        }
    }
}
