namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// An event a device raises on its own. The one child element present names the event.
    /// </summary>
    public class DeviceEventRequest
    {
        public string RequestId { get; set; }

        public DeviceEventRequestCaptureComplete CaptureComplete { get; set; }

        public DeviceEventRequestDetection Detection { get; set; }
    }

    public class DeviceEventRequestCaptureComplete
    {
        /// <summary>
        /// Where the captured sample is fetched.
        /// </summary>
        public string SampleURI { get; set; }
    }

    public class DeviceEventRequestDetection
    {
    }

    /// <summary>
    /// The client's reply to a device event, under the event's RequestId.
    /// </summary>
    public class DeviceEventResponse
    {
        public string RequestId { get; set; }
    }
}
