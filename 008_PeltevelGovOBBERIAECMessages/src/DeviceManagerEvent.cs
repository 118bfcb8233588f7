using System.Xml.Serialization;
using Peltevel.Gov.OBBERIA.EC.Entities;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// An event between a Vendor Device Manager and the Device Manager. The one child element
    /// present names the event.
    /// </summary>
    public class DeviceManagerEventRequest
    {
        public string RequestId { get; set; }

        public DeviceManagerEventRequestHandShake HandShake { get; set; }

        public DeviceManagerEventRequestPing Ping { get; set; }

        public DeviceManagerEventRequestArrival Arrival { get; set; }

        public DeviceManagerEventRequestRemoval Removal { get; set; }
    }

    public class DeviceManagerEventRequestHandShake
    {
    }

    public class DeviceManagerEventRequestPing
    {
    }

    /// <summary>
    /// A device that has come: who made it, where its commands go and what it can do.
    /// </summary>
    public class DeviceManagerEventRequestArrival
    {
        public DeviceManagerEventRequestArrivalCapabilities Capabilities { get; set; }

        public string DeviceMake { get; set; }

        public string DeviceModel { get; set; }

        public string DeviceURI { get; set; }

        public ModalityType Modality { get; set; }

        public string SerialNumber { get; set; }

        public string VDMName { get; set; }

        public string FirmwareRev { get; set; }

        public string HardwareRev { get; set; }
    }

    /// <summary>
    /// Each flag is written only when its Specified partner is set.
    /// </summary>
    public class DeviceManagerEventRequestArrivalCapabilities
    {
        public bool AutoCapture { get; set; }
        [XmlIgnore]
        public bool AutoCaptureSpecified { get; set; }

        public bool Detection { get; set; }
        [XmlIgnore]
        public bool DetectionSpecified { get; set; }

        public bool DisableAutoCapture { get; set; }
        [XmlIgnore]
        public bool DisableAutoCaptureSpecified { get; set; }

        public bool GraphicalFeedback { get; set; }
        [XmlIgnore]
        public bool GraphicalFeedbackSpecified { get; set; }

        public bool UserFeedback { get; set; }
        [XmlIgnore]
        public bool UserFeedbackSpecified { get; set; }

        public bool Video { get; set; }
        [XmlIgnore]
        public bool VideoSpecified { get; set; }

        [XmlArrayItem("SampleFormat")]
        public DeviceManagerEventRequestArrivalCapabilitiesSampleFormat[] SampleFormats { get; set; }

        [XmlArrayItem("VideoFormat")]
        public DeviceManagerEventRequestArrivalCapabilitiesVideoFormat[] VideoFormats { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesSampleFormat
    {
        public int FormatId { get; set; }

        public string PixelResolution { get; set; }

        public FormatType SampleFormatId { get; set; }

        public SizeType Size { get; set; }

        public int Views { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesVideoFormat
    {
        public DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType FrameType { get; set; }

        public ModalityType Modality { get; set; }

        public int VideoFormatId { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType
    {
        public string PixelFormat { get; set; }

        public string PixelResolution { get; set; }

        public BiometricPositionType BiometricPosition { get; set; }

        public SizeType Size { get; set; }
    }

    /// <summary>
    /// A device that has gone, named by its URI.
    /// </summary>
    public class DeviceManagerEventRequestRemoval
    {
        public string DeviceURI { get; set; }
    }

    /// <summary>
    /// The Device Manager's reply to handshake, ping, arrival and removal, under the request's
    /// RequestId.
    /// </summary>
    public class DeviceManagerEventResponse
    {
        public string RequestId { get; set; }
    }
}
