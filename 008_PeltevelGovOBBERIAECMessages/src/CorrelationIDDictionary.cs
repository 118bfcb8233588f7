using System.Collections.Concurrent;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// Remembers the type of each request sent under its correlation id, so a response whose
    /// class several requests share is typed by the request with the same id.
    /// </summary>
    public static class CorrelationIDDictionary
    {
        private static readonly ConcurrentDictionary<string, MessageType> _Requests = new ConcurrentDictionary<string, MessageType>();

        public static void Add(string correlationId, MessageType messageType)
        {
            if (correlationId != null)
            {
                _Requests[correlationId] = messageType;
            }
        }

        /// <summary>
        /// Returns the type of the request sent under this id and forgets it, since each request
        /// gets one response; Unknown when no such request was sent.
        /// </summary>
        public static MessageType Correlate(string requestId)
        {
            MessageType messageType;
            if (requestId != null && _Requests.TryRemove(requestId, out messageType))
            {
                return messageType;
            }
            return MessageType.Unknown;
        }
    }
}
