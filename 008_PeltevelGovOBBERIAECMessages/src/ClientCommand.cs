using System.Xml.Serialization;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// A client asks the Device Manager for the devices it knows.
    /// </summary>
    public class ClientCommandRequest
    {
        public string RequestId { get; set; }
    }

    /// <summary>
    /// The devices the Device Manager knows, as each one's arrival announced it.
    /// </summary>
    public class ClientCommandResponse
    {
        public string RequestId { get; set; }

        [XmlArrayItem("Device")]
        public DeviceManagerEventRequestArrival[] Devices { get; set; }
    }
}
