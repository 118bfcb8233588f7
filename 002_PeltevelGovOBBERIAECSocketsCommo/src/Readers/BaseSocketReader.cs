/*
 * Common contract for readers that turn raw socket reads into complete frames, or null.
 */
namespace Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers
{
    public abstract class BaseSocketReader
    {
        public abstract byte[] ParseRequest(int bytesRead, SocketState state);
    }
}
