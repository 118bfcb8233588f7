using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;

// All source code in the libMobileEyes.Net namespace is wrapper code.
// It is not necessary to examine this code in order to use the library.
namespace libMobileEyes.Net
{
    /// <summary>
    ///The mobile eyes api to access the new M-series devices
    /// </summary>
    public class libMobileEyes
    {
        /// <summary>
        /// The frame call back
        /// </summary>
        FrameCallBack frameCallBack;

        /// <summary>
        /// The unmanage Live video call back function
        /// </summary>
        private VideoCallback callback;
        /// <summary>
        /// Holds the device-change delegate handed to native code so it is not collected.
        /// </summary>
        private DeviceChangedCallBack deviceChanged;

        /// <summary>
        /// The managed device changed call back
        /// </summary>
        public DeviceChangedCallBack DeviceChangedHandler = null;

        /////////////////////////////////////////////////////////////////////////////////////////////
        //function import from native libraries
        /////////////////////////////////////////////////////////////////////////////////////////////

        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?Initialize@MobileEyes@@YA?AW4MobileEyesRet@1@XZ",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error Initialize();

        /// <summary>
        /// Takes the path as a byte pointer plus a byte length; this wrapper passes no terminating
        /// zero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
            EntryPoint = "?Initialize@MobileEyes@@YA?AW4MobileEyesRet@1@PEBDI@Z",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
            CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        unsafe private static extern RME_Error Initialize(byte* path, UInt32 length);

        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?GetDeviceInfo@MobileEyes@@YA?AW4MobileEyesRet@1@AEAUMobileEyesDevInfo@1@@Z",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern RME_Error GetDeviceInfo(ref MobileEyesDevInfo info);

        /// <summary>
        /// Fills the private struct with the 16-byte serial; only the MobileEyesDevInfo2 overload
        /// uses it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?GetDeviceInfo@MobileEyes@@YA?AW4MobileEyesRet@1@AEAUMobileEyesDevInfo2@1@@Z",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error GetDeviceInfo(ref MobileEyesDeviceInfo info);

        //Dual Iris Image capture without the quality info
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?DualIrisImageCapture@MobileEyes@@YA?AW4MobileEyesRet@1@PEAUIrisImageFromCamera@1@0IW4EncodePurpose@1@W4EyeType@1@@Z",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error StartCapture(ref IrisImageFromCamera LeftEyeReturn, ref IrisImageFromCamera RightEyeReturn, UInt32 CaptureTimeoutPeriod, RME_CapturePurpose Purpose, RME_EyeType WhichEye);

        //Dual Iris Image capture with the quality info
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?DualIrisImageCaptureQuality@MobileEyes@@YA?AW4MobileEyesRet@1@IW4EncodePurpose@1@W4EyeType@1@PEAUIrisImageFromCamera@1@PEAUIrisImageQualityInfo@1@23@Z",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error StartCapture(UInt32 CaptureTimeoutPeriod, RME_CapturePurpose Purpose, RME_EyeType WhichEye, ref IrisImageFromCamera LeftEyeReturn, ref IrisImageQualityInfo LeftEyeQuality, ref IrisImageFromCamera RightEyeReturn, ref IrisImageQualityInfo RightEyeQuality);

        // Cancel a previously-started capture operation.
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?Cancel@MobileEyes@@YA?AW4MobileEyesRet@1@XZ",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error Cancel();

        // Close the MobileEyes device.
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?Close@MobileEyes@@YA?AW4MobileEyesRet@1@XZ",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error Close();

        // Return if a MobileEyes device is present.
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?IsCameraConnected@MobileEyes@@YA_NXZ",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean IsCameraConnected();

        /// <summary>
        /// The delegate passed here must stay referenced for as long as it is registered.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
           EntryPoint = "?SetLiveVideoCallback@MobileEyes@@YA?AW4MobileEyesRet@1@P6AXPEBEIQEBUIrisCaptureState@1@@Z@Z",
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
           CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error SetLiveVideoCallback(VideoCallback callBack);

        // Sets the callback for device insertion and removal events.
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
           EntryPoint = "?SetDeviceChangedHandler@MobileEyes@@YA?AW4MobileEyesRet@1@P6AXW4DeviceChangeEvent@1@@Z@Z",
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
           CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern RME_Error SetDeviceChangedHandler(DeviceChangedCallBack handler);

        /// <summary>
        /// Returns the byte size needed for a bitmap of the given dimensions; capture asks for 640
        /// x 480.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libMobileEyesAutoCapture.dll",
          EntryPoint = "?GetBmpSize@MobileEyes@@YAHHH@Z",
          CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
          CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern UInt32 GetBmpSize(UInt32 width, UInt32 height);

        /*
         * Initialize the MobileEyes Dual-Iris Capture library.
         */

        /// <summary>
        /// RMEs the initialize.
        /// </summary>
        /// <returns>RME_Error.</returns>
        public RME_Error RME_Initialize()
        {
            // An empty path makes the overload call the native Initialize without arguments.
            string path = "";
            return RME_Initialize(path);

        }

        /// <summary>
        /// RMEs the initialize.
        /// </summary>
        /// <param name="foundationConfigPath">The foundation configuration path.</param>
        /// <returns>RME_Error.</returns>
        unsafe public RME_Error RME_Initialize(string foundationConfigPath)
        {
            RME_Error err = RME_Error.RC_SUCCESS;
            // Kept in a field because native code holds only a function pointer; a delegate
            // collected while still registered would leave the library calling freed code.
            deviceChanged = new DeviceChangedCallBack(libDeviceChangedCallBack);

            // foundationConfigPath must not be null; an empty string selects the parameterless
            // native Initialize.
            if (foundationConfigPath.Length > 0)
            {
                // if path to data file is provided ...
                // ... initialize the libMobileEyes library
                System.Text.Encoding ascii = System.Text.Encoding.ASCII;

                // ASCII encoding turns each non-ASCII character into '?'. The array has no
                // terminating zero, so the byte count is passed instead, e.g. 12 for
                // "C:\cfg\a.ini".
                byte[] bytes = ascii.GetBytes(foundationConfigPath);
                // Pins the array only for the native call; the pointer must not be kept after the
                // block.
                fixed (byte* l1FileName = bytes)
                {
                    uint length = (uint)bytes.Length;
                    err = libMobileEyes.Initialize(l1FileName, length);
                }
            }
            else
            {
                err = libMobileEyes.Initialize();
            }
            // Registered whatever Initialize returned, before the success check; its own return
            // value never reaches err.
            libMobileEyes.SetDeviceChangedHandler(deviceChanged);
            // set live video callback
            if (err == RME_Error.RC_SUCCESS)
            {
                // Also kept in a field for the same reason. It is registered only after a
                // successful Initialize, and a failure here becomes the returned code.
                callback = new VideoCallback(libFrameCallBack);
                err = libMobileEyes.SetLiveVideoCallback(callback);
            }

            // return results

            return err;
        }

        /*
         * Retrieve information about the camera.
         */

        /// <summary>
        /// RMEs the get device information.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <returns>RME_Error.</returns>
        public RME_Error RME_GetDeviceInfo(ref MobileEyesDevInfo info)
        {
            RME_Error retVal = libMobileEyes.GetDeviceInfo(ref info);
            return retVal;
        }

        /// <summary>
        /// RMEs the get device information.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <returns>RME_Error.</returns>
        public RME_Error RME_GetDeviceInfo(ref MobileEyesDevInfo2 info)
        {
            // Native fills a private struct holding a fixed 16-byte serial; the fields are copied
            // even when retVal reports failure.
            MobileEyesDeviceInfo info2 = new MobileEyesDeviceInfo();
            RME_Error retVal = libMobileEyes.GetDeviceInfo(ref info2);

            info.Make = info2.Make;
            info.Model = info2.Model;
            info.SerialNumberMe = info2.SerialNumberMe;
            // Copies up to the first zero byte and at most 16 bytes, widening each byte to a char,
            // in place of any serial an earlier call left in info.
            info.SerialNumberMex = string.Empty;
            for (int i = 0; (i < info2.SerialNumberMex.Length )&&(info2.SerialNumberMex[i] != 0); i++)
            {
                info.SerialNumberMex += (char)info2.SerialNumberMex[i];
            }               
            return retVal;
        }

        // Convert internal iris error codes to interface error codes

        /// <summary>
        /// Iris the code to error code.
        /// </summary>
        /// <param name="irisError">The iris error.</param>
        /// <returns>RME_Error.</returns>
        private static RME_Error IrisCodeToErrorCode(RME_IrisError irisError)
        {
            // QUAL_POOR_FOCUS, like every other quality failure, becomes RC_BAD_IMAGE, which makes
            // capture skip decoding that eye.
            if (irisError == RME_IrisError.QUAL_IRIS_OK)
            {
                return RME_Error.RC_SUCCESS;
            }
            else if (irisError == RME_IrisError.QUAL_NO_ENCODER)
            {
                return RME_Error.RC_FOUNDATION_UNKNOWN_ERROR;
            }
            else
            {
                return RME_Error.RC_BAD_IMAGE;
            }
        }

        /*
         * Capture the left and right eye images together with their quality information.
         * The left and right eye images are supplied as IrisImage structures which
         * hold the result code, the image and its overlay.
         */

        /// <summary>
        /// RMEs the start capture.
        /// </summary>
        /// <param name="frameHandler">The frame handler.</param>
        /// <param name="LeftEye">The left eye.</param>
        /// <param name="LeftEyeQuality">The left eye quality.</param>
        /// <param name="RightEye">The right eye.</param>
        /// <param name="RightEyeQuality">The right eye quality.</param>
        /// <param name="CaptureTimeoutPeriod">The capture timeout period.</param>
        /// <param name="Purpose">The purpose.</param>
        /// <param name="WhichEye">The which eye.</param>
        /// <returns>RME_Error.</returns>
        unsafe public RME_Error RME_StartCapture(
          FrameCallBack frameHandler,
          ref IrisImage LeftEye,
          ref IrisImageQualityInfo LeftEyeQuality,
          ref IrisImage RightEye,
          ref IrisImageQualityInfo RightEyeQuality,

          UInt32 CaptureTimeoutPeriod,
          RME_CapturePurpose Purpose,
          RME_EyeType WhichEye
        )
        {
            // Stored before capture so live frames arriving during it reach this handler. It
            // replaces any earlier handler, and null stops frames from being passed on.
            frameCallBack = frameHandler;
            RME_Error err = RME_Error.RC_SUCCESS;
            // All four buffers get the size native reports for a 640 x 480 bitmap, so every image
            // and overlay must fit that size.
            UInt32 bmpsize = libMobileEyes.GetBmpSize(640, 480);

            Byte[] leftIrisImage = new Byte[bmpsize];
            Byte[] rightIrisImage = new Byte[bmpsize];
            Byte[] leftIrisOverlay = new Byte[bmpsize];
            Byte[] rightIrisOverlay = new Byte[bmpsize];

            // err is still RC_SUCCESS here, so this block always runs.
            if (err == RME_Error.RC_SUCCESS)
            {
                // Pins the four arrays for the whole native call because the structs hand raw
                // pointers to native code; the pointers are not valid after the block.
                fixed (byte* pleftimage = leftIrisImage, plefteOverlay = leftIrisOverlay, prighteimage = rightIrisImage, prighteOverlay = rightIrisOverlay)
                {
                    IrisImageFromCamera leftImgEye = new IrisImageFromCamera();
                    IrisImageFromCamera rightImgEye = new IrisImageFromCamera();

                    // Preset to QUAL_IRIS_OK, so an eye whose code native leaves untouched reads
                    // as RC_SUCCESS.
                    leftImgEye.ErrorCode = RME_IrisError.QUAL_IRIS_OK;
                    leftImgEye.Image = pleftimage;
                    leftImgEye.ImageBufferSize = leftIrisImage.Length;
                    leftImgEye.Overlay = plefteOverlay;
                    leftImgEye.OverlayBufferSize = leftIrisOverlay.Length;

                    rightImgEye.ErrorCode = RME_IrisError.QUAL_IRIS_OK;
                    rightImgEye.Image = prighteimage;
                    rightImgEye.ImageBufferSize = rightIrisImage.Length;
                    rightImgEye.Overlay = prighteOverlay;
                    rightImgEye.OverlayBufferSize = rightIrisOverlay.Length;

                    err = libMobileEyes.StartCapture(CaptureTimeoutPeriod, Purpose, WhichEye, ref leftImgEye, ref LeftEyeQuality, ref rightImgEye, ref RightEyeQuality);
                    // Per-eye codes are mapped even when err reports failure, so callers must
                    // check both.
                    LeftEye.ErrorCode = libMobileEyes.IrisCodeToErrorCode(leftImgEye.ErrorCode);
                    RightEye.ErrorCode = libMobileEyes.IrisCodeToErrorCode(rightImgEye.ErrorCode);
                }//end fixed statement

                // Cleared first so bitmaps from an earlier call never remain when this eye fails.
                LeftEye.Image = LeftEye.Overlay = null;
                // Only RC_BAD_IMAGE skips decoding; RC_FOUNDATION_UNKNOWN_ERROR still attempts it.
                // The whole buffer is decoded, and ReturnedImageSize is not read.
                if (LeftEye.ErrorCode != RME_Error.RC_BAD_IMAGE)
                {
                    // A decoding failure turns the eye's code into RC_BAD_IMAGE. If the image
                    // decodes and the overlay does not, Image is set and Overlay stays null. The
                    // streams stay open because a Bitmap reads from its stream for its lifetime.
                    try
                    {
                        LeftEye.Image = new Bitmap(new MemoryStream(leftIrisImage));
                        LeftEye.Overlay = new Bitmap(new MemoryStream(leftIrisOverlay));
                    }
                    catch (Exception )
                    {
                        LeftEye.ErrorCode = RME_Error.RC_BAD_IMAGE;
                    }
                }

                RightEye.Image = RightEye.Overlay = null;
                if (RightEye.ErrorCode != RME_Error.RC_BAD_IMAGE)
                {
                    try
                    {
                        RightEye.Image = new Bitmap(new MemoryStream(rightIrisImage));
                        RightEye.Overlay = new Bitmap(new MemoryStream(rightIrisOverlay));
                    }
                    catch (Exception )
                    {
                        RightEye.ErrorCode = RME_Error.RC_BAD_IMAGE;
                    }
                }
            }

            // This is the overall native result; per-eye outcomes are in LeftEye.ErrorCode and
            // RightEye.ErrorCode.
            return err;
        }

        /*
         * Cancels a previously started auto capture operation.
         */

        /// <summary>
        /// RMEs the cancel.
        /// </summary>
        /// <returns>RME_Error.</returns>
        public RME_Error RME_Cancel()
        {
            RME_Error retVal = libMobileEyes.Cancel();
            return retVal;
        }


        /*
         * Close the MobileEyes camera.
         */

        /// <summary>
        /// RMEs the close.
        /// </summary>
        /// <returns>RME_Error.</returns>
        public RME_Error RME_Close()
        {
            RME_Error retVal = libMobileEyes.Close();
            return retVal;
        }

        /*
         * Return if the MobileEyes camera is currently connected to the PC.
         */

        /// <summary>
        /// Determines whether [RME_ is camera connected].
        /// </summary>
        /// <returns><c>true</c> if [RME_ is camera connected]; otherwise, <c>false</c>.</returns>
        public bool RME_IsCameraConnected()
        {
            bool retVal = libMobileEyes.IsCameraConnected();
            return retVal;
        }

        //Managed callback for the device changed callback
        private void libDeviceChangedCallBack(RME_DeviceChangeEvent devChange)
        {
            // Events that arrive before DeviceChangedHandler is set are dropped.
            if (DeviceChangedHandler != null)
            {
                DeviceChangedHandler.Invoke(devChange);
            }
        }

        //Managed callback for the frame callback
        unsafe private void libFrameCallBack(Byte* buffer, UInt32 size, IrisCaptureState* state)
        {
            // Frames with a null buffer are dropped; state is read whenever buffer is non-null.
            if (buffer != null)
            {
                #region Marshalling
                // State is copied into a managed value so the handler never holds the native
                // pointer.
                IrisCaptureState tempstate = new IrisCaptureState();
                tempstate.Focus = (*state).Focus;
                tempstate.ImagesToCapture = (*state).ImagesToCapture;
                tempstate.LastError = (*state).LastError;
                tempstate.ProcessedImages = (*state).ProcessedImages;
                tempstate.QueuedImages = (*state).QueuedImages;
                tempstate.WhichEye = (*state).WhichEye;
                #endregion
                // size bytes are copied so the Bitmap does not depend on the native buffer after
                // the callback returns.
                Byte[] liveVideoFrame = new Byte[size];
                for (int index = 0; index < size; index++)
                {
                    liveVideoFrame[index] = buffer[index];
                }
                // Made only for a handler, which receives it; it is not disposed here.
                if (frameCallBack != null)
                {
                    Bitmap img = new Bitmap(new MemoryStream(liveVideoFrame));
                    frameCallBack(img, tempstate);
                }
            }
        }

        /// <summary>
        /// Field order and Pack 4 must match the native struct. ErrorCode is read back after the
        /// call; the Returned sizes are not read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        unsafe struct IrisImageFromCamera
        {
            public RME_IrisError ErrorCode; // Error status of iris acquisition operation.
            public byte* Image; // Buffer supplied by the caller to receive the encoded iris image.
            public Int32 ImageBufferSize; // Size of image buffer in bytes.
            public Int32 ReturnedImageSize; // Size of image placed in buffer.
            public byte* Overlay;
            public Int32 OverlayBufferSize;
            public Int32 ReturnedOverlaySize;
        };

        /// <summary>
        /// Private mirror of the native device info; field order, Pack 4 and the 16-byte array must
        /// match it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
        struct MobileEyesDeviceInfo
        {
            public RME_DevMake Make; // Device manufacturer.
            public RME_DevModel Model; // Device model.
            public UInt32 SerialNumberMe;
             /// <summary>
             /// Marshaled inline as exactly 16 bytes. The serial need not end in a zero, so the
             /// reader stops at 16.
             /// </summary>
             [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] SerialNumberMex;// String Serial number.
        }

        /// <summary>
        /// Signature must match the native callback type taken by SetLiveVideoCallback.
        /// </summary>
        unsafe delegate void VideoCallback(byte* buffer, UInt32 size, IrisCaptureState* state);

    }
}
