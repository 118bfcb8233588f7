/*
 * Lists the command names: subscription, handshake, ping, starting, forcing and stopping capture,
 * device arrival and removal, and sample and frame fetches.
 */
namespace Peltevel.Gov.OBBERIA.EC.Utilities{
    /// <summary>
    /// Enumeration of Commands.
    /// </summary>
    public enum Commands
    {
        Subscribe,
        StartCapture,
        ForceCapture,
        StopCapture,
        HandShake,
        PingSignal,
        DeviceArrival,
        DeviceRemoval,
        GetSample,
        GetFrame
    }
}
