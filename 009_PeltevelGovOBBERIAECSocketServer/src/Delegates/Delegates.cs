using Peltevel.Gov.OBBERIA.EC.Messages;

namespace Peltevel.Gov.OBBERIA.EC.SocketServer.Delegates
{
    /// <summary>
    /// Signatures for the events a socket server raises: once it listens, and for each message
    /// a client sends.
    /// </summary>
    public delegate void SocketServerStartedHandler();
    public delegate void DeviceCommandRequestHandler(DeviceCommandRequest deviceCommandRequest);
    public delegate void DeviceEventResponseHandler(DeviceEventResponse deviceEventResponse);
    public delegate void BERRequestHandler(BERRequest berRequest);
}
