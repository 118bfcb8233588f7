namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// One message as it goes over a socket: its encoded bytes with the type and the id that
    /// correlate a response to its request.
    /// </summary>
    public class SocketMessage
    {
        public bool IsRequest { get; set; }

        public MessageType MessageType { get; set; }

        public string CorrelationID { get; set; }

        public byte[] Message { get; set; }
    }
}
