namespace Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers
{
    using System.Linq;
    using System.Text;
    using Peltevel.Gov.OBBERIA.EC.Messages;

    public class XmlSocketReader: BaseSocketReader
    {
        public override byte[] ParseRequest(int bytesRead, SocketState state)
        {
            byte[] returnBuffer = null;
            var synchronizedBuffer = Encoding.ASCII.GetString(state.ReadBuffer, 0, bytesRead);
            var totalDataBuffer = Encoding.ASCII.GetString(state.TotalDataBuffer.ToArray());
            var actualDataBuffer = totalDataBuffer + synchronizedBuffer;

            var rootNode = MessageUtility.GetRootNode(actualDataBuffer);

            var endOfMessage = "</" + rootNode + ">";

            var index = actualDataBuffer.IndexOf(endOfMessage);
            if (index == -1)
            {
                totalDataBuffer = actualDataBuffer;
                returnBuffer = null;
            }
            else
            {
                
                var reqBuffer = actualDataBuffer.Substring(0, index + endOfMessage.Length);
                totalDataBuffer = totalDataBuffer.Remove(0, totalDataBuffer.Length);
                int moveIndex = index + endOfMessage.Length;
                if (moveIndex < actualDataBuffer.Length)
                {
                    totalDataBuffer +=actualDataBuffer.Substring(moveIndex);
                }

                returnBuffer = Encoding.ASCII.GetBytes(reqBuffer);
            }

            state.TotalDataBuffer = Encoding.ASCII.GetBytes(totalDataBuffer).ToList();
            return returnBuffer;


        }
    }
}
