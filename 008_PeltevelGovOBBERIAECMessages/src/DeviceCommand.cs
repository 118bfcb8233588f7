using Peltevel.Gov.OBBERIA.EC.Entities;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// A command to a device. The one child element present names the command.
    /// </summary>
    public class DeviceCommandRequest
    {
        public string RequestId { get; set; }

        public DeviceCommandRequestSubscribe Subscribe { get; set; }

        public DeviceCommandRequestStartCapture StartCapture { get; set; }

        public DeviceCommandRequestForceCapture ForceCapture { get; set; }

        public DeviceCommandRequestStopCapture StopCapture { get; set; }
    }

    public class DeviceCommandRequestSubscribe
    {
    }

    public class DeviceCommandRequestStartCapture
    {
        /// <summary>
        /// The iris to capture; Unknown means both, less any missing biometric.
        /// </summary>
        public BiometricPositionType BiometricPosition { get; set; }

        public DeviceCommandRequestStartCaptureMissingBiometric[] MissingBiometrics { get; set; }
    }

    public class DeviceCommandRequestStartCaptureMissingBiometric
    {
        public BiometricPositionType BiometricPosition { get; set; }
    }

    public class DeviceCommandRequestForceCapture
    {
    }

    public class DeviceCommandRequestStopCapture
    {
    }

    /// <summary>
    /// The reply to every device command, under the command's RequestId.
    /// </summary>
    public class DeviceCommandResponse
    {
        public string RequestId { get; set; }

        public DeviceCommandResponseReturn Return { get; set; }

        public DeviceCommandResponseVideo Video { get; set; }

        public DeviceCommandResponseState State { get; set; }
    }

    public class DeviceCommandResponseReturn
    {
        public ReturnValueCode Value { get; set; }

        public FailureReasonCode FailureReason { get; set; }
    }

    public class DeviceCommandResponseVideo
    {
        public string VideoURI { get; set; }
    }

    public class DeviceCommandResponseState
    {
        public bool Detected { get; set; }
    }
}
