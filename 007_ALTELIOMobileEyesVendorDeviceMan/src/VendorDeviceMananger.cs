using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Entities;

namespace ALTELIO.MobileEyes.VendorDeviceManager
{
    /// <summary>
    /// Arrival and removal notices share the DeviceManagerEventRequest payload, so handlers tell
    /// events apart by delegate type.
    /// </summary>
    public delegate void DeviceArrivalEventRequestHandler(DeviceManagerEventRequest deviceArrival);
    public delegate void DeviceRemovalEventRequestHandler(DeviceManagerEventRequest deviceRemoval);
}
