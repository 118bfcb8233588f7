namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// Kinds of message exchanged with a device and with the Device Manager.
    /// </summary>
    public enum MessageType
    {
        Unknown = -1,
        /// <summary>
        /// Request and response members come in pairs, request first, so each request has an even
        /// value and its response is the next value.
        /// </summary>
        DeviceSubscriptionRequest = 0,
        DeviceSubscriptionResponse,
        DeviceStartCaptureRequest,
        DeviceStartCaptureResponse,
        DeviceForceCaptureRequest,
        DeviceForceCaptureResponse,
        DeviceStopCaptureRequest,
        DeviceStopCaptureResponse,
        DeviceCaptureCompleteEventRequest,
        DeviceCaptureCompleteEventResponse,
        VDMHandShakeEventRequest,
        VDMHandShakeEventResponse,
        VDMPingEventRequest,
        VDMPingEventResponse,
        VDMArrivalEventRequest,
        VDMArrivalEventResponse,
        VDMRemovalEventRequest,
        VDMRemovalEventResponse,
        ClientCommandRequest,
        ClientCommandResponse,
        /// <summary>
        /// From here the members come singly.
        /// </summary>
        DeviceDetectionEventRequest,
        MdmRequestLivePreview,
        MdmRequestSample,
        MSG_BIO_VIDEO_FRAME_RESPONSE,
        MSG_BIO_VIDEO_FRAME_CURRENT_RESPONSE,
        /// <summary>
        /// The device side names the same messages after its commands.
        /// </summary>
        MSG_BIO_CMD_SUBSCRIBE_RESPONSE = DeviceSubscriptionResponse,
        MSG_BIO_CMD_START_CAPTURE_RESPONSE = DeviceStartCaptureResponse,
        MSG_BIO_CMD_FORCE_CAPTURE_RESPONSE = DeviceForceCaptureResponse,
        MSG_BIO_CMD_STOP_CAPTURE_RESPONSE = DeviceStopCaptureResponse,
        MSG_BIO_EVENT_CAPTURE_COMPLETE_REQUEST = DeviceCaptureCompleteEventRequest
    }
}
