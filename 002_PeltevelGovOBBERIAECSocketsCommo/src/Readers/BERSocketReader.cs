/*
 * Splits a byte stream into whole BER-style frames. Each call appends the newly read bytes to the
 * state's buffer and reads the length from the second byte. Once a full frame is buffered, it cuts
 * that frame off the front and returns it; otherwise it returns null and keeps the bytes for the
 * next call.
 */
namespace Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers
{
    using System;
    using System.Collections;
    using System.Linq;

    public class BERSocketReader: BaseSocketReader
    {
        public override byte[] ParseRequest(int bytesRead, SocketState state)
        {
            byte[] returnBuffer = null;

            var validBytes = state.ReadBuffer.Take(bytesRead);
            state.TotalDataBuffer.AddRange(validBytes);

            // The tag and the first length byte must both be present; bytes appended so far stay
            // buffered.
            if (state.TotalDataBuffer.Count < 2)
            {
                return null;
            }

            int bufferLength = 0;
            var firstByte = state.TotalDataBuffer[1];
            byte bufferLengthBytes = 0;
            // Above 128 is the long form: the low seven bits count the length bytes that follow,
            // read big-endian. For example, 0x82 0x01 0x00 gives two length bytes and a length of
            // 256.
            if (firstByte > 128)
            {
                int tag = 2;
                bufferLengthBytes = (byte)(firstByte ^ 128);
                if (state.TotalDataBuffer.Count < tag + bufferLengthBytes)
                {
                    return null;
                }

                long length = 0;
                // Capping the length here keeps requestBufferLength from overflowing int once the
                // header bytes are added.
                long maxLength = int.MaxValue - bufferLengthBytes - 2;
                for (int i = 0; i < bufferLengthBytes; i++)
                {
                    length = (length << 8) | state.TotalDataBuffer[tag++];
                    if (length > maxLength)
                    {
                        throw new FormatException("BER length exceeds the supported size.");
                    }
                }

                bufferLength = (int)length;
            }
            else
            {
                bufferLength = firstByte;   
            }

            // Short form 0x05 gives 5+0+2=7 bytes; the long-form example above gives 256+2+2=260.
            var requestBufferLength = (bufferLength + bufferLengthBytes + 2); //2 = Tag Length (2) bytes , 1 Tag Length (1) bytes on long length packet

            if(requestBufferLength <= state.TotalDataBuffer.Count)
            {
                returnBuffer = (state.TotalDataBuffer.GetRange(0, requestBufferLength)).ToArray();
                state.TotalDataBuffer.RemoveRange(0, requestBufferLength);
            }
            else
            {
                returnBuffer = null;
            }
            

            return returnBuffer;
        }
    }
}
