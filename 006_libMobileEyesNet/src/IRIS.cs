using System.Runtime.InteropServices;
namespace libMobileEyes.Net
{
    //===============================================================
    // Declaration of MobileEyes wrapper structures
    //===============================================================

    // State information 
    /// <summary>
    /// Struct IrisCaptureState
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct IrisCaptureState
    {
        // Indicates whether left or right eye is being captured
        /// <summary>
        /// The which eye
        /// </summary>
        public RME_EyeType WhichEye;

        // Current (latest) sharpness value coming in from camera
        /// <summary>
        /// The focus
        /// </summary>
        public uint Focus;

        // Number of images in queue being processed
        /// <summary>
        /// The queued images
        /// </summary>
        public uint QueuedImages;

        // Number of processed images (passed all quality checks including encoding) 
        /// <summary>
        /// The processed images
        /// </summary>
        public uint ProcessedImages;

        // Maximum number of images the MobileEyes capture engine will process before returning
        /// <summary>
        /// The images to capture
        /// </summary>
        public uint ImagesToCapture;

        // Quality result for the most recently captured image
        /// <summary>
        /// The last error
        /// </summary>
        public RME_IrisError LastError;

    };

    /// <summary>
    /// Passed by ref straight to the native GetDeviceInfo, so field order, types and Pack 4 must
    /// match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    /// <summary>
    /// Struct MobileEyesDevInfo
    /// </summary>
    public struct MobileEyesDevInfo
    {
        /// <summary>
        /// The make
        /// </summary>
        public RME_DevMake Make; // Device manufacturer.
        public RME_DevModel Model; // Device model.
        /// <summary>
        /// Numeric serial only; the alphanumeric form needs MobileEyesDevInfo2.
        /// </summary>
        public uint SerialNumber; // Serial number.
    };

    /// <summary>
    /// Struct MobileEyesDevInfo2
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct MobileEyesDevInfo2
    {
        /// <summary>
        /// Filled field by field in managed code from a private struct and never marshaled itself,
        /// so its layout attributes do not reach native code.
        /// </summary>
        public RME_DevMake Make; // Device manufacturer.
        public RME_DevModel Model; // Device model.
        public uint SerialNumberMe; // Numeric Serial number.
        /// <summary>
        /// Built from a 16-byte native array, so it is at most 16 characters. It is left unchanged
        /// when the first native byte is zero.
        /// </summary>
        public string SerialNumberMex;  //alphanumeric serial number
    };

}
