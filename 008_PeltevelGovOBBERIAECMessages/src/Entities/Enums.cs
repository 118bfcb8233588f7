using System.Xml.Serialization;

namespace Peltevel.Gov.OBBERIA.EC.Entities
{
    /// <summary>
    /// Outcome of a command or a frame request.
    /// </summary>
    public enum ReturnValueCode
    {
        Success,
        Failure,
        Unknown
    }

    /// <summary>
    /// Why a command or a frame request failed; None goes with Success.
    /// </summary>
    public enum FailureReasonCode
    {
        None,
        AlreadyStarted,
        AlreadyStopped,
        Unknown,
        BadArgument
    }

    /// <summary>
    /// The biometric a capture is asked for; Unknown means both irises.
    /// </summary>
    public enum BiometricPositionType
    {
        Unknown,
        RightIris,
        LeftIris
    }

    public enum FormatType
    {
        ISO_IEC_19794_6_2005
    }

    public enum SizeType
    {
        [XmlEnum("640x480")]
        c640x480,
        [XmlEnum("320x240")]
        c320x240
    }

    public enum ModalityType
    {
        Biometric
    }
}
