/*
 * Frames XML messages from a byte stream. Each call joins the buffered bytes and the new read as
 * text, finds the root element's name, and returns everything up to the first matching closing
 * tag. Any remainder is kept in the state's buffer.
 */
namespace Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers
{
    using System.Linq;
    using System.Text;
    using Peltevel.Gov.OBBERIA.EC.Messages;

    public class XmlSocketReader: BaseSocketReader
    {
        // One char per byte and back, so bytes above 127 come out as they went in.
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public override byte[] ParseRequest(int bytesRead, SocketState state)
        {
            byte[] returnBuffer = null;
            var synchronizedBuffer = Latin1.GetString(state.ReadBuffer, 0, bytesRead);
            var totalDataBuffer = Latin1.GetString(state.TotalDataBuffer.ToArray());
            var actualDataBuffer = totalDataBuffer + synchronizedBuffer;

            var rootNode = MessageUtility.GetRootNode(actualDataBuffer);

            var endOfMessage = "</" + rootNode + ">";

            var index = actualDataBuffer.IndexOf(endOfMessage);
            // Without the closing tag, the whole text is kept for the next read and null is
            // returned.
            if (index == -1)
            {
                totalDataBuffer = actualDataBuffer;
                returnBuffer = null;
            }
            else
            {
                
                var reqBuffer = actualDataBuffer.Substring(0, index + endOfMessage.Length);
                totalDataBuffer = totalDataBuffer.Remove(0, totalDataBuffer.Length);
                // Text after the closing tag, possibly the start of the next message, is carried
                // over rather than dropped.
                int moveIndex = index + endOfMessage.Length;
                if (moveIndex < actualDataBuffer.Length)
                {
                    totalDataBuffer +=actualDataBuffer.Substring(moveIndex);
                }

                returnBuffer = Latin1.GetBytes(reqBuffer);
            }

            // Runs on both branches, replacing the buffer with the leftover text converted back
            // through the same one-byte encoding.
            state.TotalDataBuffer = Latin1.GetBytes(totalDataBuffer).ToList();
            return returnBuffer;


        }
    }
}
