/*
 * Drives the libMobileEyes camera object through device info, capture, cancel and plug events. It
 * steers the camera with a temp file, whose presence the tests treat as a plugged camera, and with
 * environment variables that name that file and set a frame count. xUnit builds a new instance for
 * each test, so every test gets its own file, initializes the camera in the constructor and closes
 * it in Dispose. Capture sends each live frame's size into a concurrent queue, and the tests check
 * its count and sizes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using libMobileEyes.Net;
using Xunit;

namespace MobileEyesVDM.Tests
{
    /// <summary>
    /// The camera's wrapper against the stand-in camera library.
    /// </summary>
    public class CameraWrapperTests : IDisposable
    {
        private readonly string _CameraFile = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N"));
        private readonly libMobileEyes.Net.libMobileEyes _Camera = new libMobileEyes.Net.libMobileEyes();
        private readonly ConcurrentQueue<Size> _Frames = new ConcurrentQueue<Size>();
        private IrisImage _Left, _Right;
        private IrisImageQualityInfo _LeftQuality, _RightQuality;

        public CameraWrapperTests()
        {
            File.WriteAllText(_CameraFile, "plugged");
            // Set before RME_Initialize; the 20 frames are the count the first test expects the
            // frame callback to deliver.
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", _CameraFile);
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "20");
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
        }

        private RME_Error Capture(RME_EyeType eyes)
        {
            // The image and quality slots of both eyes are passed by ref into the instance fields,
            // so each test reads its results from _Left, _Right and their quality fields after the
            // call; the callback records only each live frame's size.
            return _Camera.RME_StartCapture((frame, state) => _Frames.Enqueue(frame.Size), ref _Left, ref _LeftQuality, ref _Right, ref _RightQuality, 99999, RME_CapturePurpose.RC_PURPOSE_ENROLL, eyes);
        }

        [Fact]
        public void CaptureReturnsBothEyesWithQualityWhileLiveFramesArrive()
        {
            Assert.True(_Camera.RME_IsCameraConnected());
            var info = new MobileEyesDevInfo2();
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_GetDeviceInfo(ref info));
            Assert.Equal(RME_DevModel.MODEL_MOBILE_EYES_EXTREME, info.Model);
            Assert.Equal(10234u, info.SerialNumberMe);
            Assert.Equal("MEX0010234", info.SerialNumberMex);

            Assert.Equal(RME_Error.RC_SUCCESS, Capture(RME_EyeType.RC_BOTH_EYES));

            Assert.Equal(RME_Error.RC_SUCCESS, _Left.ErrorCode);
            Assert.Equal(RME_Error.RC_SUCCESS, _Right.ErrorCode);
            Assert.Equal(new Size(640, 480), _Left.Image.Size);
            Assert.Equal(PixelFormat.Format8bppIndexed, _Right.Image.PixelFormat);
            Assert.NotNull(_Right.Overlay);
            Assert.InRange(_LeftQuality.IrisQualityScore, 1f, 100f);
            Assert.Equal(2 * _RightQuality.IrisRadius, _RightQuality.ExpectedIrisDiameter);
            // Twenty callbacks match MOBILEEYES_CAPTURE_FRAMES from the constructor, and every
            // live frame is 752x480 although the stored eye images are 640x480.
            Assert.Equal(20, _Frames.Count);
            Assert.All(_Frames, size => Assert.Equal(new Size(752, 480), size));
        }

        [Fact]
        public void AnEyeNotAskedForHasNoImage()
        {
            Assert.Equal(RME_Error.RC_SUCCESS, Capture(RME_EyeType.RC_LEFT_EYE));
            Assert.NotNull(_Left.Image);
            // The call as a whole still succeeds; only the eye not asked for reports RC_BAD_IMAGE
            // and a null image.
            Assert.Equal(RME_Error.RC_BAD_IMAGE, _Right.ErrorCode);
            Assert.Null(_Right.Image);
        }

        [Fact]
        public void CancelEndsACaptureEarly()
        {
            // 400 frames keep the capture going past the cancel issued 300 ms later from another
            // thread.
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "400");
            var cancel = new Thread(() =>
            {
                Thread.Sleep(300);
                _Camera.RME_Cancel();
            });
            cancel.Start();
            Assert.Equal(RME_Error.RC_OPERATION_CANCELED, Capture(RME_EyeType.RC_BOTH_EYES));
            // At least one frame shows the cancel came mid-capture, and at most 100 of the 400
            // shows it ended the capture early; a cancelled capture leaves no left image.
            Assert.InRange(_Frames.Count, 1, 100);
            Assert.Null(_Left.Image);
        }

        [Fact]
        public void TheDeviceChangedHandlerSeesRemovalAndInsertion()
        {
            var changes = new ConcurrentQueue<RME_DeviceChangeEvent>();
            _Camera.DeviceChangedHandler += changes.Enqueue;
            // The handler is attached after initialization, with the file already present, yet the
            // test waits for DEVICE_INSERTED, so the plugged state is expected to be reported to a
            // new handler as an insertion.
            Assert.True(Wait.Until(() => changes.Contains(RME_DeviceChangeEvent.DEVICE_INSERTED)));

            File.Delete(_CameraFile);
            Assert.True(Wait.Until(() => changes.Contains(RME_DeviceChangeEvent.DEVICE_REMOVED)));
            Assert.False(_Camera.RME_IsCameraConnected());
            var info = new MobileEyesDevInfo();
            // The older MobileEyesDevInfo overload is used here, and with the file gone it answers
            // RC_NO_DEVICE.
            Assert.Equal(RME_Error.RC_NO_DEVICE, _Camera.RME_GetDeviceInfo(ref info));

            File.WriteAllText(_CameraFile, "plugged");
            // Exactly three events (insert, remove, insert) means none is repeated; the third must
            // be the new insertion.
            Assert.True(Wait.Until(() => changes.ToArray().Length == 3));
            Assert.Equal(RME_DeviceChangeEvent.DEVICE_INSERTED, changes.ToArray()[2]);
        }

        public void Dispose()
        {
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Close());
            File.Delete(_CameraFile);
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", null);
        }
    }
}
