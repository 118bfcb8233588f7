/*
 * Names the categories a log entry can be tagged with. They cover a request and response pair for
 * each message kind, socket lifecycle steps, and ISO processing. They also cover start, shutdown
 * and initialization steps, plus Debug and Error.
 */
namespace Peltevel.Gov.OBBERIA.EC.Utilities
{
    /// <summary>
    /// No member has an explicit value, so values count up from 0 in declaration order. Requests
    /// are even and each response is the next odd value, from SubscribeRequest 0 through
    /// RunningDevicesResponse 27. Error is 42, and inserting a member shifts every value after it.
    /// </summary>
    public enum LogType:int
    {
        SubscribeRequest,
        SubscribeResponse,
        StartCaptureRequest,
        StartCaptureResponse,
        ForceCaptureRequest,
        ForceCaptureResponse,
        StopCaptureRequest,
        StopCaptureResponse,
        CaptureCompleteRequest,
        CaptureCompleteResponse,
        ConnectRequest,
        ConnectResponse,
        PingRequest,
        PingResponse,
        DeviceArrivalRequest,
        DeviceArrivalResponse,
        DeviceRemovalRequest,
        DeviceRemovalResponse,
        DetectionRequest,
        DetectionResponse,
        UserFeedbackRequest,
        UserFeedbackResponse,
        GetFrameRequest,
        GetFrameResponse,
        GetSampleRequest,
        GetSampleResponse,
        RunningDevicesRequest,
        RunningDevicesResponse,
        SocketConnect,
        SocketDisconnect,
        SocketStart,
        SocketShutdown,
        SocketRead,
        SocketSend,
        SocketProcessMessage,
        WorkerSocketManagement,
        ISOProcessing,
        VDMShutdown,
        DMStart,
        DMShutdown,
        DeviceInitialization,
        Debug,
        Error
    }
}
