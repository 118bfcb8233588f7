/*
 * Declares the types the wrapper passes to and from the native capture library. Two delegates
 * carry device insertion and removal events and decoded live video frames to the caller. IrisImage
 * is the managed per-eye result that holds the decoded Bitmaps. IrisImageQualityInfo is a
 * sequential record that the native capture fills in by reference. The int-backed enums carry
 * numeric values that cross the native boundary unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
namespace libMobileEyes.Net
{
    // Delegate for device notification events.
    public delegate void DeviceChangedCallBack(RME_DeviceChangeEvent devChange);
    
    //Delegate for live video callback
    public delegate void FrameCallBack(Bitmap frame, IrisCaptureState state);

    //===============================================================
    // Declaration of MobileEyes wrapper types
    //===============================================================

    /// <summary>
    /// Struct IrisImage
    /// </summary>
    public struct IrisImage
    {
        /// <summary>
        /// Set from the native per-eye quality code: QUAL_IRIS_OK gives RC_SUCCESS, QUAL_NO_ENCODER
        /// gives RC_FOUNDATION_UNKNOWN_ERROR, and any other code, or a failed Bitmap decode, gives
        /// RC_BAD_IMAGE.
        /// </summary>
        public RME_Error ErrorCode; // Result of the capture for this eye.
        /// <summary>
        /// Stays null when the eye's code is RC_BAD_IMAGE; otherwise it is decoded from a buffer of
        /// GetBmpSize(640, 480) bytes.
        /// </summary>
        public Bitmap Image; // Captured iris image.
        /// <summary>
        /// Can be null while Image is set, when only the overlay fails to decode.
        /// </summary>
        public Bitmap Overlay; // Overlay image for the captured iris.
    }

    /// <summary>
    /// Struct IrisImageQualityInfo
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct IrisImageQualityInfo
    {
        /// <summary>
        /// Field order, types and 4-byte packing must match the native record, because the native
        /// capture writes into it in place through a ref parameter.
        /// </summary>
        public uint IrisRadius;
        public uint IrisCenterX;
        public uint IrisCenterY;
        public uint IrisPercentVisible;
        public uint IrisAverageIntensity;
        public uint PupilRadius;
        public uint PupilCenterX;
        public uint PupilCenterY;
        public uint FocusValue;
        public uint ExpectedIrisDiameter;
        public float IrisScleraContrast;
        public float IrisPupilContrast;
        public float IrisTextureEnergy;
        public float IrisQualityScore;
    }

    public enum RME_CapturePurpose : int
    {
        RC_PURPOSE_UNKNOWN = 1,
        RC_PURPOSE_ENROLL = 2,
        RC_PURPOSE_IDENTIFY = 3,
        RC_PURPOSE_VERIFY = 4,
    }

    public enum RME_DevMake : int
    {
        MAKE_UNKNOWN = 0,
        MAKE_ALTELIO = 1,
    }

    public enum RME_DevModel : int
    {
        MODEL_UNKNOWN = 0,
        MODEL_MOBILE_EYES_1 = 1,
        MODEL_MOBILE_EYES_EXTREME = 2,
    }

    public enum RME_DeviceChangeEvent : int
    {
        DEVICE_REMOVED = 0,
        DEVICE_INSERTED = 1,
        DEVICE_PROGRAMMING = 2,
    }

    /// <summary>
    /// Native calls return these values directly, so each number must equal the native return code.
    /// </summary>
    public enum RME_Error : int
    {
        RC_SUCCESS = 0,
        RC_INVALID_ARGUMENT = 1,
        RC_INVALID_HANDLE = 2,
        RC_CAMERA_ERROR = 3,
        RC_TIMEOUT = 4,
        RC_NO_DEVICE = 5,
        RC_TOO_MANY_DEVICES = 6,
        RC_BAD_IMAGE = 7,
        RC_OPERATION_CANCELED = 8,
        RC_NOT_INITIALIZED = 9,
        RC_FAILED_LEFT_EYE = 10,
        RC_FAILED_RIGHT_EYE = 11,
        RC_FAILED_BOTH_EYES = 12,
        RC_WRONG_STATE = 13,
        RC_NOT_IMPLEMENTED = 14,
        RC_BUSY = 15,
        RC_BAD_FIRMWARE = 16,
        RC_INIT_FAILED = 17,
        RC_NOFILE = 18,
        RC_UPDATEFAILED = 19,
        RC_BAD_FPGA_VERISON = 20,
        RC_FOUNDATION_CONFIG_ERROR = 21,
        RC_FOUNDATION_UNKNOWN_ERROR = 22,
        RC_UNKNOWN = 65535,
    }

    public enum RME_EyeType : int
    {
        RC_RIGHT_EYE = 0,
        RC_LEFT_EYE = 1,
        RC_BOTH_EYES = 2,
        /// <summary>
        /// The value -1 keeps this case apart from the 0 to 2 range used by the single and dual eye
        /// choices.
        /// </summary>
        RC_NEITHER_EYE = -1,
    }

    /// <summary>
    /// LastError in IrisCaptureState reports the most recent of these codes during live video.
    /// </summary>
    public enum RME_IrisError : int
    {
        QUAL_IRIS_OK = 0,
        QUAL_NO_IRIS = 1,
        QUAL_POOR_FOCUS = 2,
        QUAL_IRIS_OCCLUDED = 3,
        QUAL_PUPIL_DILATED = 4,
        QUAL_HORIZ_MISALIGN = 5,
        QUAL_VERT_MISALIGN = 6,
        QUAL_NO_ENCODER = 7,
    }
}
