/*
 * Drives a libMobileEyes iris camera for a device-manager host and serves its images as byte
 * records over local socket servers. Plug events from the library are forwarded to the host. An
 * insertion becomes an arrival event after a device-info query on its own thread, and a removal
 * becomes a removal event. StartCapture starts a worker thread: during the library capture, Frame
 * keeps the latest live bitmap per eye, and afterwards the worker stores per-eye samples and sends
 * completion. GetFrame and GetSample encode those bitmaps into records, marshal them to bytes and
 * send them. StopCapture and ForceCapture cancel the device and join the worker.
 */
using System.Threading;
using Peltevel.Gov.OBBERIA.EC.Messages;
using libMobileEyes.Net;
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Peltevel.Gov.OBBERIA.EC.Entities;
using System.IO;
using System.Configuration;
using System.Net;

namespace ALTELIO.MobileEyes.VendorDeviceManager.Iris
{
    /// <summary>
    /// Two locks split the shared state: connectLock guards the connected flag, and thisLock guards
    /// the live video bitmaps and the hand-off of sample references.
    /// </summary>
    public class IrisDeviceObject : BaseDeviceObject
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(IrisDeviceObject));

        /// <summary>
        /// Library handle created in the constructor; every device call and the plug-event
        /// subscription go through it.
        /// </summary>
        private libMobileEyes.Net.libMobileEyes camera; // Reference to device object
        /// <summary>
        /// Filled by OpenCamera from the device info; reported as the arrival serial number and,
        /// prefixed with D, as each record's UniqueDeviceID.
        /// </summary>
        private uint serialNumber;

        /// <summary>
        /// Latest live frame per eye: InitializeBuffers sets a 752x480 placeholder, Frame replaces
        /// it with each callback bitmap, and GetFrame and captureImages read it, each of these
        /// three under thisLock.
        /// </summary>
        private Bitmap leftVideo;
        /// <summary>
        /// Final per-eye image of a capture, either the library's image or a crop of the last live
        /// frame; null from InitializeBuffers until the worker stores it.
        /// </summary>
        private Bitmap leftSample;

        private Bitmap rightVideo;
        private Bitmap rightSample;

        /// <summary>
        /// Filled by reference during RME_StartCapture and read by GetSample for each eye's iris
        /// diameter and quality score; captureImages zeroes diameter and focus for an eye whose
        /// image failed.
        /// </summary>
        private IrisImageQualityInfo LeftEyeQuality;
        private IrisImageQualityInfo RightEyeQuality;

        /// <summary>
        /// Eye or eyes the current capture targets, set by StartCapture; GetFrame and GetSample use
        /// it to choose which bitmaps to encode and which record layout to build, with Unknown
        /// meaning both.
        /// </summary>
        private BiometricPositionType capturePosition = BiometricPositionType.Unknown;

        /// <summary>
        /// Set true on insertion and false on removal inside the device-change handler and read
        /// through DeviceConnected, always under connectLock.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// Set by StopCapture and ForceCapture and cleared by StartCapture; once set, Frame drops
        /// incoming frames and captureImages skips its own completion message.
        /// </summary>
        private bool captureStopped = false;

        /// <summary>
        /// Capture thread started by StartCapture; JoinThread clears it only after the thread has
        /// ended.
        /// </summary>
        private Thread workerThread = null;

        object connectLock = new Object();   // To lock device connection
        object thisLock = new Object();      // To lock video buffers

        /// <summary>
        /// Sets up the sockets before the camera exists, so the servers are running by the time any
        /// arrival event can be raised.
        /// </summary>
        public IrisDeviceObject()
        {
            // Convert.ToInt32 turns a missing setting (null) into port 0 and throws
            // FormatException on non-numeric text.
            XmlSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["IrisXmlSocketServerPort"]);
            VideoSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["IrisVideoSocketServerPort"]);
            SampleSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["IrisSampleSocketServerPort"]);

            var serverIp = IPAddress.Loopback.ToString();

            DeviceUri = serverIp + ":" + XmlSocketServerPort;
            SampleUri = serverIp + ":" + SampleSocketServerPort;
            VideoUri = serverIp + ":" + VideoSocketServerPort;

            // Initialize returns only after _ThreadNotifyingEvent has been signalled once per
            // server start, and the camera is created after it.
            Initialize();

            camera = new libMobileEyes.Net.libMobileEyes();

            connected = false;

            // Subscribed before RME_Initialize, so a camera already plugged in, reported while the
            // library initialises, reaches the handler too.
            camera.DeviceChangedHandler += camera_DeviceChangedHandler; // To handle connect/disconnect

            camera.RME_Initialize();
        }

        // Handler called by device object when it is fully initialized to send the DEVICE_ARRIVAL event
        private void camera_DeviceChangedHandler(RME_DeviceChangeEvent deviceChanged)
        {
            // The change is handed on to whoever hosts this device object.
            if (DeviceChangedHandler != null)
            {
                DeviceChangedHandler(deviceChanged);
            }

            // The host hears the change before connected is updated; only insertion and removal
            // then change state under connectLock, and any other event value is just forwarded.
            lock (connectLock)
            {
                if (deviceChanged == RME_DeviceChangeEvent.DEVICE_INSERTED)
                {
                    // Save this info in case the camera is unplugged before I can get
                    // the serial number at the end of openCamera().  
                    connected = true;

                    // OpenCamera runs on its own thread, so the library's callback returns without
                    // waiting for the device-info query and the arrival event.
                    Thread t = new Thread(new ThreadStart(this.OpenCamera));
                    t.Start();
                }
                else
                {
                    if (deviceChanged == RME_DeviceChangeEvent.DEVICE_REMOVED)
                    {
                        connected = false;

                        // The removal event carries DeviceUri and a fresh GUID as request id, the
                        // same shape ShutdownCamera raises.
                        var removalEvent = new DeviceManagerEventRequest();

                        removalEvent.Removal = new DeviceManagerEventRequestRemoval();
                        removalEvent.Removal.DeviceURI = DeviceUri;
                        removalEvent.RequestId = System.Guid.NewGuid().ToString();
                        RaiseOnDeviceRemovalEventRequest(removalEvent);
                    }
                }
            }
        }

        /**
         * Before attempting any functions on the camera device, the libMobileEyes 
         * framework must be initialized by calling this function.
         *  
         * @return RC_SUCCESS on success, error code otherwise.
         */
        private RME_Error InitializeCamera()
        {
            log.Debug("InitializeCamera - Start");

            RME_Error ret = camera.RME_Initialize();

            // Any non-success code is logged and passed back unchanged.
            if (ret != RME_Error.RC_SUCCESS)
            {
                log.Error("InitializeCamera - Failed: " + ret);
            }

            return ret;
        }


        /// <summary>
        /// Resets per-capture images: each eye gets a 752x480 8-bit placeholder filled with palette
        /// index 1, the size CropImage and ShrinkImage expect. Samples go back to null, so
        /// GetSample finds nothing until the worker stores new ones.
        /// </summary>
        private void InitializeBuffers()
        {
            Bitmap VideoImage = new Bitmap(752, 480, PixelFormat.Format8bppIndexed);

            BitmapData Bits = VideoImage.LockBits(new Rectangle(0, 0, 752, 480), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

            for (int y = 0; y < Bits.Height; ++y)
            {
                // Pointer writes need the assembly compiled with unsafe code allowed; each row
                // starts at Scan0 plus y times Stride because Stride can include row padding.
                unsafe
                {
                    byte* row = (byte*)Bits.Scan0 + (y * Bits.Stride);

                    for (int x = 0; x < Bits.Width; x++)
                    {
                        row[x] = 1;
                    }
                }
            }

            VideoImage.UnlockBits(Bits);

            // The left eye gets a clone so the two eyes never share one bitmap; Frame later
            // replaces either one on its own.
            rightVideo = VideoImage;
            leftVideo = (Bitmap)VideoImage.Clone();

            rightSample = null;
            leftSample = null;
        } 
        
        // Clean up all resources related to device object.
        private void ShutdownCamera()
        {
            log.Debug("ShutdownCamera - Start");

            try {
                // Cancel comes before RME_Close so a running capture is stopped first; the removal
                // event is raised only if neither call throws.
                stopCapture();
                camera.RME_Close();

                var vendorPortEvent = new DeviceManagerEventRequest();

                vendorPortEvent.Removal = new DeviceManagerEventRequestRemoval();
                vendorPortEvent.Removal.DeviceURI = DeviceUri;
                vendorPortEvent.RequestId = System.Guid.NewGuid().ToString();

                RaiseOnDeviceRemovalEventRequest(vendorPortEvent);
            } catch (Exception ex)
            {
                log.Error("ShutdownCamera Exception: ", ex);
            }
            log.Debug("ShutdownCamera - Success");
        }
        
        // Tell the device to stop current capture.
        private RME_Error stopCapture()
        {
            RME_Error error = RME_Error.RC_SUCCESS;

            log.Debug("IrisDeviceObject.stopCapture");

            // Up to 10 RME_Cancel attempts, each failure followed by a 100 ms sleep, so a device
            // that never accepts the cancel costs about one second; the last error code is
            // returned.
            for (int i = 0; i < 10; ++i)
            {
                error = camera.RME_Cancel();

                if (error == RME_Error.RC_SUCCESS)
                    break;

                Thread.Sleep(100);   // To slow down the retries
            }

            return error;
        }

        /// <summary>
        /// Waits up to 10 seconds for the capture thread. On timeout the thread reference is kept
        /// and RC_WRONG_STATE is returned, so every later StartCapture keeps refusing until that
        /// thread ends.
        /// </summary>
        RME_Error JoinThread()
        {
            if (workerThread != null)
            {
                if (!workerThread.Join(10000))
                {
                    return RME_Error.RC_WRONG_STATE;
                }
                workerThread = null;
            }
            return RME_Error.RC_SUCCESS;
        }

        /// <summary>
        /// Worker thread body; whichEye is the boxed RME_EyeType chosen by StartCapture. Results
        /// are read right after RME_StartCapture returns, so the call is treated as finishing the
        /// capture before it returns, with Frame receiving live frames meanwhile.
        /// </summary>
        private void captureImages(Object whichEye)
        {
            try
            {
                log.Debug("IrisDeviceObject.captureImages: Start");

                IrisImage leftImage = new IrisImage();
                IrisImage rightImage = new IrisImage();
                LeftEyeQuality = new IrisImageQualityInfo();
                RightEyeQuality = new IrisImageQualityInfo();

                // The images and quality records are passed by reference and filled by the
                // library; Frame is the delegate that receives each eye's live frames during the
                // call.
                camera.RME_StartCapture(new FrameCallBack(this.Frame),
                                ref leftImage,
                                ref LeftEyeQuality,
                                ref rightImage,
                                ref RightEyeQuality,
                                99999,
                                RME_CapturePurpose.RC_PURPOSE_ENROLL,
                                (RME_EyeType)whichEye);

                // An eye without a successful image falls back to a 640x480 crop of its last live
                // frame with zeroed diameter and focus, so GetSample still has a bitmap for that
                // eye.
                if (rightImage.ErrorCode == RME_Error.RC_SUCCESS)
                {
                    rightSample = rightImage.Image;
                }
                else
                {
                    RightEyeQuality.ExpectedIrisDiameter = 0;
                    RightEyeQuality.FocusValue = 0;

                    // Under the video lock, as in GetFrame, so the two never lock the same live
                    // bitmap's bits at once.
                    lock (thisLock)
                    {
                        rightSample = CropImage(rightVideo);
                    }
                }

                if (leftImage.ErrorCode == RME_Error.RC_SUCCESS)
                {
                    leftSample = leftImage.Image;
                }
                else
                {
                    LeftEyeQuality.ExpectedIrisDiameter = 0;
                    LeftEyeQuality.FocusValue = 0;

                    lock (thisLock)
                    {
                        leftSample = CropImage(leftVideo);
                    }

                }
                // If the user called stopCapture, the device may have been stopped already so do not attempt
                // to stop it again since this may mess up the next capture operation.
                if (!captureStopped)
                {
                    SendCaptureComplete();
                }
                log.Debug("IrisDeviceObject.captureImages: Exit captureStopped = " + captureStopped);
            }
            catch (Exception ex)
            {
                // Logged here because the exception is raised on the worker thread rather than in
                // StartCapture's caller.
                log.Error("Capture thread failed.", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Packs an 8-bit bitmap into width*height bytes row by row, dropping Stride padding; a
        /// 320x240 frame gives 76800 bytes. A null bitmap throws on the first line and null is
        /// returned; a later failure is logged and the array comes back with whatever bytes were
        /// copied.
        /// </summary>
        private byte[] convertImageToRaw(Bitmap monoIn)
        {
            byte[] dest = null;

            try
            {
                dest = new byte[monoIn.Width * monoIn.Height];

                // A zero width or height returns the empty array without locking any bits.
                if ((monoIn.Width > 0) && (monoIn.Height > 0))
                {
                    BitmapData bitmapInData = monoIn.LockBits(new Rectangle(0, 0, monoIn.Width, monoIn.Height), ImageLockMode.ReadOnly, monoIn.PixelFormat);

                    IntPtr scan0 = bitmapInData.Scan0;

                    unsafe
                    {
                        byte* pIn = (byte*)(void*)scan0;

                        fixed (byte* numRef = dest)
                        {
                            byte* pOut = numRef;
                            int width = monoIn.Width;
                            int height = monoIn.Height;
                            
                            for (int j = 0; j < height; ++j)
                            {
                                for (int index = 0; index < width; ++index)
                                {
                                    *pOut++ = pIn[index];
                                }

                                // pIn moves by Stride, not by width, because GDI+ pads each source
                                // row to a multiple of 4 bytes.
                                pIn += bitmapInData.Stride;
                            }
                        }
                    }

                    monoIn.UnlockBits(bitmapInData);
                }
            } catch (Exception ex)
            {
                log.Error("IrisDeviceObject.convertImageToRaw - Exception: ", ex);
            }
            return dest;
        }

        /// <summary>
        /// Halves a live frame to 320x240 by taking every other byte of every other row. The start
        /// offset is (752 - 320) / 4 = 108, and two-byte steps reach byte 108 + 2 * 319 = 746 of
        /// each 752-byte row. On any failure the exception is swallowed and the 320x240 bitmap is
        /// returned as far as it was written.
        /// </summary>
        private unsafe Bitmap ShrinkImage(Bitmap imgIn)
        {
            Bitmap imgOut = new Bitmap(320, 240, PixelFormat.Format8bppIndexed);

            try
            {
                BitmapData srcData = imgIn.LockBits(new Rectangle(0, 0, imgIn.Width, imgIn.Height), ImageLockMode.ReadOnly, imgIn.PixelFormat);
                BitmapData destData = imgOut.LockBits(new Rectangle(0, 0, imgOut.Width, imgOut.Height), ImageLockMode.WriteOnly, imgOut.PixelFormat);

                IntPtr inScan = srcData.Scan0;
                IntPtr outScan = destData.Scan0;

                byte* src = (byte*)(void*)inScan;
                byte* dest = (byte*)(void*)outScan;

                // Assumes input picture is 752x480
                src += (srcData.Width - destData.Width) / 4;

                for (int y = 0; y < imgOut.Height; y++)
                {
                    for (int x = 0; x < imgOut.Width; x++)
                    {
                        // Casting to short* makes src + x advance two bytes per x, and the byte
                        // read is the lower-addressed one of each pair.
                        dest[x] = *(byte*)((short*)src + x);
                    }

                    // Adding Stride to a short* moves 2 * Stride bytes, skipping every odd row, so
                    // 240 output rows span all 480 source rows.
                    src = (byte*)((short*)src + srcData.Stride);
                    dest += destData.Stride;
                }

                imgIn.UnlockBits(srcData);
                imgOut.UnlockBits(destData);
            }
            catch (Exception)
            {
                var temp = 0;
                temp++;
            }
            return imgOut;
        }

        /// <summary>
        /// Cuts a 640x480 window out of a 752x480 frame: the offset (752 - 640) / 2 = 56 drops 56
        /// columns on each side, and all 480 rows are copied. This matches the 640x480 sample size
        /// advertised on arrival; failures are swallowed and the bitmap is returned as far as it
        /// was written.
        /// </summary>
        private unsafe Bitmap CropImage(Bitmap imgIn)
        {
            Bitmap imgOut = new Bitmap(640, 480, PixelFormat.Format8bppIndexed);

            try
            {
                BitmapData srcData = imgIn.LockBits(new Rectangle(0, 0, imgIn.Width, imgIn.Height), ImageLockMode.ReadOnly, imgIn.PixelFormat);
                BitmapData destData = imgOut.LockBits(new Rectangle(0, 0, imgOut.Width, imgOut.Height), ImageLockMode.WriteOnly, imgOut.PixelFormat);

                IntPtr inScan = srcData.Scan0;
                IntPtr outScan = destData.Scan0;

                byte* src = (byte*)(void*)inScan;
                byte* dest = (byte*)(void*)outScan;

                // Assumes input picture is 752x480
                src += (srcData.Width - destData.Width) / 2;

                for (int y = 0; y < imgOut.Height; y++)
                {
                    for (int x = 0; x < imgOut.Width; x++)
                    {
                        dest[x] = *(src + x);
                    }

                    src += srcData.Stride;
                    dest += destData.Stride;
                }

                imgIn.UnlockBits(srcData);
                imgOut.UnlockBits(destData);
            }
            catch (Exception)
            {
                var temp = 0;
                temp++;
            }
            return imgOut;
        }

        /// <summary>
        /// Marshals a record into unmanaged memory and copies it out byte by byte, so the result is
        /// exactly Marshal.SizeOf(record) long, the value the callers store as RecordLength. A
        /// marshalling failure is logged and returns null; an error from SizeOf itself, such as a
        /// null record, is raised before the try and reaches the caller.
        /// </summary>
        private byte[] convertRecordToByteArray(Object record)
        {
            byte[] rawData = new byte[Marshal.SizeOf(record)];

            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(record));

            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(record, buffer, false);

                for (int i = 0; i < rawData.Length; ++i)
                {
                    rawData[i] = Marshal.ReadByte(buffer, i);
                }
            } catch (Exception ex)
            {
                log.Error("IrisDeviceObject.convertRecordToByteArray Exception: ", ex);
                rawData = null;
            }
            finally
            {
                // The unmanaged block is freed on both success and failure.
                Marshal.FreeHGlobal(buffer);
            }

            return rawData;
        }

        /// <summary>
        /// Writes the bytes to filename, replacing any existing file; errors are only logged.
        /// </summary>
        private void saveRecord(string filename, byte[] record)
        {
            try
            {
                using (FileStream stream = new FileStream(filename, FileMode.Create))
                {
                    stream.Write(record, 0, record.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to save record. Reason: ", ex);
            }
        }

        /// <summary>
        /// Raised with every library device-change event before this object updates its own
        /// connection state, on the thread the library uses for its callback.
        /// </summary>
        public event DeviceChangedCallBack DeviceChangedHandler;
        // ============================ global initilization Api =============================================
        public void Frame(Bitmap bmp, IrisCaptureState state)
        {
            // Live-frame callback given to RME_StartCapture. Once captureStopped is set, frames
            // are dropped, so a stopped capture keeps its last buffers; otherwise the bitmap
            // reference is stored under thisLock for a left or right eye value only.
            if (!captureStopped)
            {
                lock (thisLock)
                {
                    switch (state.WhichEye)
                    {
                        case RME_EyeType.RC_RIGHT_EYE:
                            rightVideo = bmp;
                            break;
                        case RME_EyeType.RC_LEFT_EYE:
                            leftVideo = bmp;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the XML, video and sample socket servers one after another on the thread pool.
        /// Each step resets _ThreadNotifyingEvent first so a leftover signal cannot let WaitOne
        /// return early, then blocks until that step signals; RC_SUCCESS is returned in every case.
        /// </summary>
        override public RME_Error Initialize()
        {
            shuttingDown = false;
            log.Debug("IrisDeviceObject.Initialize");

            _ThreadNotifyingEvent.Reset();
            okStartXmlSocketServer = true;
            ThreadPool.QueueUserWorkItem(StartXmlSocket);
            _ThreadNotifyingEvent.WaitOne();

            _ThreadNotifyingEvent.Reset();
            okStartVideoSocketServer = true;
            ThreadPool.QueueUserWorkItem(StartVideoSocket);
            _ThreadNotifyingEvent.WaitOne();

            _ThreadNotifyingEvent.Reset();
            okStartSampleSocketServer = true;
            ThreadPool.QueueUserWorkItem(StartSampleSocket);
            _ThreadNotifyingEvent.WaitOne();

            return RME_Error.RC_SUCCESS;
        }

        /// <summary>
        /// Runs on the thread started for DEVICE_INSERTED. The serial number is stored before
        /// SendCameraArrivalEvent reads it; any return code other than success sends nothing, and
        /// exceptions are logged and end the thread quietly.
        /// </summary>
        public void OpenCamera()
        {
            try
            {
                RME_Error error;
                MobileEyesDevInfo DevInfo = new MobileEyesDevInfo();

                error = camera.RME_GetDeviceInfo(ref DevInfo);

                if (error == RME_Error.RC_SUCCESS)
                {
                    serialNumber = DevInfo.SerialNumber;

                    SendCameraArrivalEvent();

                    log.Debug("OpenCamera - Success");
                }
            }
            catch (Exception ex)
            {
                log.Error("Camera fatal exception.", ex);
            }
        }

        /// <summary>
        /// Builds the arrival event: one 640x480 sample format with 2 views and one 320x240 Gray8
        /// video format, the sizes CropImage and ShrinkImage produce. A second device-info query
        /// here supplies only the model used for HardwareRev.
        /// </summary>
        public void SendCameraArrivalEvent()
        {
            MobileEyesDevInfo deviceInfo = new MobileEyesDevInfo();

            camera.RME_GetDeviceInfo(ref deviceInfo);

            var vendorRequest = new DeviceManagerEventRequest();

            vendorRequest.Arrival = new DeviceManagerEventRequestArrival();

            vendorRequest.Arrival.Capabilities = new DeviceManagerEventRequestArrivalCapabilities();
            vendorRequest.Arrival.Capabilities.AutoCapture = true;
            vendorRequest.Arrival.Capabilities.AutoCaptureSpecified = true;
            vendorRequest.Arrival.Capabilities.Detection = false;
            vendorRequest.Arrival.Capabilities.DetectionSpecified = true;
            vendorRequest.Arrival.Capabilities.DisableAutoCapture = false;
            vendorRequest.Arrival.Capabilities.DisableAutoCaptureSpecified = true;
            vendorRequest.Arrival.Capabilities.GraphicalFeedback = false;
            vendorRequest.Arrival.Capabilities.GraphicalFeedbackSpecified = true;

            vendorRequest.Arrival.Capabilities.SampleFormats = new DeviceManagerEventRequestArrivalCapabilitiesSampleFormat[1];
            vendorRequest.Arrival.Capabilities.SampleFormats[0] = new DeviceManagerEventRequestArrivalCapabilitiesSampleFormat();
            vendorRequest.Arrival.Capabilities.SampleFormats[0].FormatId = 1;
            vendorRequest.Arrival.Capabilities.SampleFormats[0].PixelResolution = "500ppi";
            vendorRequest.Arrival.Capabilities.SampleFormats[0].SampleFormatId = FormatType.ISO_IEC_19794_6_2005;
            vendorRequest.Arrival.Capabilities.SampleFormats[0].Size = SizeType.c640x480;
            vendorRequest.Arrival.Capabilities.SampleFormats[0].Views = 2;
            vendorRequest.Arrival.Capabilities.UserFeedback = false;
            vendorRequest.Arrival.Capabilities.UserFeedbackSpecified = true;
            vendorRequest.Arrival.Capabilities.Video = true;

            vendorRequest.Arrival.Capabilities.VideoFormats = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormat[1];
            vendorRequest.Arrival.Capabilities.VideoFormats[0] = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormat();
            vendorRequest.Arrival.Capabilities.VideoFormats[0].FrameType = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType();
            vendorRequest.Arrival.Capabilities.VideoFormats[0].FrameType.PixelFormat = "Gray8";
            vendorRequest.Arrival.Capabilities.VideoFormats[0].FrameType.PixelResolution = "250ppi";
            vendorRequest.Arrival.Capabilities.VideoFormats[0].FrameType.BiometricPosition = BiometricPositionType.Unknown;
            vendorRequest.Arrival.Capabilities.VideoFormats[0].FrameType.Size = SizeType.c320x240;
            vendorRequest.Arrival.Capabilities.VideoFormats[0].Modality = ModalityType.Biometric;
            vendorRequest.Arrival.Capabilities.VideoFormats[0].VideoFormatId = 1;
            vendorRequest.Arrival.Capabilities.VideoSpecified = true;

            vendorRequest.Arrival.DeviceMake = "ALTELIO";
            vendorRequest.Arrival.DeviceModel = "MobileEyes";
            vendorRequest.Arrival.DeviceURI = DeviceUri;
            vendorRequest.Arrival.Modality = ModalityType.Biometric;
            // serialNumber is set by OpenCamera, so a call before a successful OpenCamera reports
            // the uint default of 0.
            vendorRequest.Arrival.SerialNumber = serialNumber.ToString();
            // VDMName is the name of the hosting process.
            vendorRequest.Arrival.VDMName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            vendorRequest.RequestId = System.Guid.NewGuid().ToString();
            vendorRequest.Arrival.FirmwareRev = "1.0.0";

            // Any model other than the two listed reports hardware revision 0.0.
            switch (deviceInfo.Model)
            {
                case RME_DevModel.MODEL_MOBILE_EYES_1:
                    vendorRequest.Arrival.HardwareRev = "1.0";
                    break;
                case RME_DevModel.MODEL_MOBILE_EYES_EXTREME:
                    vendorRequest.Arrival.HardwareRev = "2.0";
                    break;
                default:
                    vendorRequest.Arrival.HardwareRev = "0.0";
                    break;
            }

            RaiseOnDeviceArrivalEventRequest(vendorRequest);
        }

        /// <summary>
        /// Reads connected under connectLock, so it returns the value left by the most recent
        /// insertion or removal handled.
        /// </summary>
        public bool DeviceConnected()
        {
            bool ret;

            lock (connectLock)
            {
                ret = connected;
            }

            return (ret);
        }

        /// <summary>
        /// Delegates to ShutdownCamera, which cancels, closes the device and raises a removal
        /// event.
        /// </summary>
        public override void Shutdown()  // From global napi
        {
            log.Debug("IrisDeviceObject.Shutdown");
            ShutdownCamera();
        }

        // ================================ device operation Api ===============================================
        // ============= Subscribe ====================
        public override void Subscribe(DeviceCommandRequest subscriptionRequest)
        {
            // Subscriptions are refused by logging only; nothing is thrown or sent back.
            log.Error("Subscription Request not supported");
        }

        // ============= StartCapture ====================
        
        public override void StartCapture(DeviceCommandRequest startCaptureRequest)
        {
            log.Debug("IrisDeviceObject.StartCapture");

            // The previous worker must end first. If it is still running after JoinThread's
            // 10-second wait, this throws, and workerThread keeps pointing at it, so later calls
            // fail the same way until it ends.
            if (JoinThread() != RME_Error.RC_SUCCESS)
            {
                throw new Exception("Thread timeout waiting for previous capture to end!  Could be hung!");
            }

            // Buffers are reset only after the old worker has been joined, so it cannot overwrite
            // the fresh samples.
            InitializeBuffers();

            // Cleared so Frame accepts frames again and the new worker sends its own completion.
            captureStopped = false;

            capturePosition = startCaptureRequest.StartCapture.BiometricPosition;

            var temp = RME_EyeType.RC_BOTH_EYES;

            // With no explicit position, only the first MissingBiometrics entry matters. A missing
            // right iris means capture the left, a missing left iris means capture the right, and
            // anything else keeps Unknown for both eyes; e.g. Unknown with [RightIris] gives
            // LeftIris and RC_LEFT_EYE.
            if ((startCaptureRequest.StartCapture.BiometricPosition == BiometricPositionType.Unknown) &&
                (startCaptureRequest.StartCapture.MissingBiometrics != null) &&
                (startCaptureRequest.StartCapture.MissingBiometrics.Length > 0))
            {
                var missingBiometric = startCaptureRequest.StartCapture.MissingBiometrics[0];

                if ((startCaptureRequest.StartCapture.BiometricPosition == BiometricPositionType.Unknown) && (missingBiometric.BiometricPosition == BiometricPositionType.RightIris))
                {
                    capturePosition = BiometricPositionType.LeftIris;
                }
                else
                {
                    if ((startCaptureRequest.StartCapture.BiometricPosition == BiometricPositionType.Unknown) && (missingBiometric.BiometricPosition == BiometricPositionType.LeftIris))
                    {
                        capturePosition = BiometricPositionType.RightIris;
                    }
                }
            }

            // RightIris and LeftIris select one eye; every other position, Unknown included, keeps
            // RC_BOTH_EYES.
            if (capturePosition == BiometricPositionType.RightIris)
            {
                temp = RME_EyeType.RC_RIGHT_EYE;
            }
            else
            {
                if (capturePosition == BiometricPositionType.LeftIris)
                {
                    temp = RME_EyeType.RC_LEFT_EYE;
                }
            }
        
            // The eye type is boxed as the thread argument that captureImages casts back.
            workerThread = new System.Threading.Thread(captureImages);
            workerThread.Name = "CaptureThread";
            workerThread.Start(temp);
        }

        public override void ForceCapture(DeviceCommandRequest forceCaptureRequest)
        {
            log.Debug("IrisDeviceObject.ForceCapture");

            // captureStopped is set before cancelling, so the worker skips its own
            // SendCaptureComplete once RME_StartCapture returns, and this method sends completion
            // after the join.
            captureStopped = true;
            stopCapture();
            JoinThread();

            SendCaptureComplete();
        }

        public override void StopCapture(DeviceCommandRequest stopCaptureRequest)
        {
            // Same cancel-and-join as ForceCapture but with no completion message, since the
            // worker sees the flag and skips its own.
            captureStopped = true;

            log.Debug("IrisDeviceObject.StopCapture");

            stopCapture();
            JoinThread();
        }

        // ============= GetFrame ====================
        public override void GetFrame(BERRequest getFrameRequest)
        {
            // CurrentFrame stays null when no bitmap fits the capture position or an exception
            // occurs; SendVideoFrame at the end runs in every case.
            CurrentFrame = null;

            // Unknown needs both eyes, LeftIris or RightIris only its own, and any other position
            // neither, which ends at the no-images branch.
            bool leftEyeNeeded = (capturePosition == BiometricPositionType.LeftIris) || (capturePosition == BiometricPositionType.Unknown);
            bool rightEyeNeeded = (capturePosition == BiometricPositionType.RightIris) || (capturePosition == BiometricPositionType.Unknown);

            try
            {
                Bitmap rightImg = null;
                Bitmap leftImg = null;

                // Only the shrink runs under thisLock, since it reads the live bitmaps Frame
                // replaces; the 320x240 results are then used outside the lock.
                lock (this.thisLock)
                {
                    if (rightVideo != null && rightEyeNeeded)
                        rightImg = ShrinkImage(rightVideo);
                    if (leftVideo != null && leftEyeNeeded)
                        leftImg = ShrinkImage(leftVideo);
                }

                // Past this check one of the three branches below always assigns record: Unknown
                // with at least one image, LeftIris with a left image, or RightIris with a right
                // image. Every other case jumps to Done.
                if ((capturePosition != BiometricPositionType.Unknown)
                    || (leftImg == null && rightImg == null))
                {
                    if (((capturePosition != BiometricPositionType.LeftIris)
                         || leftImg == null)
                        && ((capturePosition != BiometricPositionType.RightIris)
                            || rightImg == null))
                    {
                        log.Debug("IrisDeviceObject.GetFrame: No images available.");
                        goto Done;
                    }
                }

                {
                    Object record = null;

                    // A two-eye record is built only for Unknown with both shrinks present;
                    // otherwise the left eye is tried first, then the right.
                    if ((capturePosition == BiometricPositionType.Unknown)
                        && (leftImg != null)
                        && (rightImg != null))
                    {
                        IirTwoVideoRecord twoVideo = new IirTwoVideoRecord();
                        twoVideo.Header = new IirRecordHeader(); 
                        ((RecordHeader)twoVideo.Header).FormatId = "IIR";
                        ((RecordHeader)twoVideo.Header).FormatVersion = "010";
                        twoVideo.Header.CaptureDeviceId = 0;
                        twoVideo.Header.NumEyes = 2;
                        twoVideo.Header.RecordHeaderLength = 45;
                        twoVideo.Header.IrisProperties = 21;
                        twoVideo.Header.IrisDiameter = 0;
                        twoVideo.Header.ImageFormat = 2;
                        // The header takes its size from the left image; ShrinkImage makes both
                        // 320x240, so it fits the right image too.
                        twoVideo.Header.Width = (short)leftImg.Width;
                        twoVideo.Header.Height = (short)leftImg.Height;
                        twoVideo.Header.IntensityDepth = 8;
                        twoVideo.Header.ImageTranform = 0;
                        twoVideo.Header.UniqueDeviceID = "D" + serialNumber;

                        twoVideo.LeftEyeSubTypeHeader = new IirSubtypeHeader();
                        twoVideo.LeftEyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_LEFT;
                        twoVideo.LeftEyeSubTypeHeader.NumberOfImages = 1;

                        twoVideo.LeftEyeImageHeader = new IirImageHeader();
                        // ImageLength is width times height, 320 * 240 = 76800 bytes, the length
                        // of the array convertImageToRaw returns.
                        twoVideo.LeftEyeImageHeader.ImageLength = leftImg.Width * leftImg.Height;
                        twoVideo.LeftEyeImageHeader.ImageNumber = 1;
                        twoVideo.LeftEyeImageHeader.Quality = 0;
                        twoVideo.LeftEyeImageHeader.Rotation = -1;
                        twoVideo.LeftEyeImageHeader.RotationUncertainty = -1;

                        twoVideo.LeftEye = convertImageToRaw(leftImg);

                        twoVideo.RightEyeSubTypeHeader = new IirSubtypeHeader();
                        twoVideo.RightEyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_RIGHT;
                        twoVideo.RightEyeSubTypeHeader.NumberOfImages = 1;

                        twoVideo.RightEyeImageHeader = new IirImageHeader();
                        twoVideo.RightEyeImageHeader.ImageLength = rightImg.Width * rightImg.Height;
                        twoVideo.RightEyeImageHeader.ImageNumber = 1;
                        twoVideo.RightEyeImageHeader.Quality = 0;
                        twoVideo.RightEyeImageHeader.Rotation = -1;
                        twoVideo.RightEyeImageHeader.RotationUncertainty = -1;

                        twoVideo.RightEye = convertImageToRaw(rightImg);

                        // RecordLength equals the marshalled size, which is also the length of the
                        // byte array convertRecordToByteArray produces from this record.
                        twoVideo.Header.RecordLength = Marshal.SizeOf(twoVideo);

                        record = twoVideo;
                    }
                    else
                    {
                        // One-eye records fill the same header fields with NumEyes 1 and a single
                        // subtype and image header for the chosen eye.
                        if (((capturePosition == BiometricPositionType.Unknown)
                             || (capturePosition == BiometricPositionType.LeftIris))
                            && (leftImg != null))
                        {
                            // One video.left
                            IirOneVideoRecord oneVideo = new IirOneVideoRecord();
                            oneVideo.Header = new IirRecordHeader(); 
                            ((RecordHeader)oneVideo.Header).FormatId = "IIR";
                            ((RecordHeader)oneVideo.Header).FormatVersion = "010";
                            oneVideo.Header.CaptureDeviceId = 0;
                            oneVideo.Header.NumEyes = 1;
                            oneVideo.Header.RecordHeaderLength = 45;
                            oneVideo.Header.IrisProperties = 21;
                            oneVideo.Header.IrisDiameter = 0;
                            oneVideo.Header.ImageFormat = 2;
                            oneVideo.Header.Width = (short)leftImg.Width;
                            oneVideo.Header.Height = (short)leftImg.Height;
                            oneVideo.Header.IntensityDepth = 8;
                            oneVideo.Header.ImageTranform = 0;
                            oneVideo.Header.UniqueDeviceID = "D" + serialNumber;

                            oneVideo.EyeSubTypeHeader = new IirSubtypeHeader();
                            oneVideo.EyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_LEFT;
                            oneVideo.EyeSubTypeHeader.NumberOfImages = 1;

                            oneVideo.EyeImageHeader = new IirImageHeader();
                            oneVideo.EyeImageHeader.ImageLength = leftImg.Width * leftImg.Height;
                            oneVideo.EyeImageHeader.ImageNumber = 1;
                            oneVideo.EyeImageHeader.Quality = 0;
                            oneVideo.EyeImageHeader.Rotation = -1;
                            oneVideo.EyeImageHeader.RotationUncertainty = -1;

                            oneVideo.Eye = convertImageToRaw(leftImg);

                            oneVideo.Header.RecordLength = Marshal.SizeOf(oneVideo);

                            record = oneVideo;
                        }
                        else
                        {
                            if (((capturePosition == BiometricPositionType.Unknown)
                                 || (capturePosition == BiometricPositionType.RightIris))
                                && (rightImg != null))
                            {
                                // One video.right
                                IirOneVideoRecord oneVideo = new IirOneVideoRecord();
                                oneVideo.Header = new IirRecordHeader(); 
                                ((RecordHeader)oneVideo.Header).FormatId = "IIR";
                                ((RecordHeader)oneVideo.Header).FormatVersion = "010";
                                oneVideo.Header.CaptureDeviceId = 0;
                                oneVideo.Header.NumEyes = 1;
                                oneVideo.Header.RecordHeaderLength = 45;
                                oneVideo.Header.IrisProperties = 21;
                                oneVideo.Header.IrisDiameter = 0;
                                oneVideo.Header.ImageFormat = 2;
                                oneVideo.Header.Width = (short)rightImg.Width;
                                oneVideo.Header.Height = (short)rightImg.Height;
                                oneVideo.Header.IntensityDepth = 8;
                                oneVideo.Header.ImageTranform = 0;
                                oneVideo.Header.UniqueDeviceID = "D" + serialNumber;

                                oneVideo.EyeSubTypeHeader = new IirSubtypeHeader();
                                oneVideo.EyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_RIGHT;
                                oneVideo.EyeSubTypeHeader.NumberOfImages = 1;

                                oneVideo.EyeImageHeader = new IirImageHeader();
                                oneVideo.EyeImageHeader.ImageLength = rightImg.Width * rightImg.Height;
                                oneVideo.EyeImageHeader.ImageNumber = 1;
                                oneVideo.EyeImageHeader.Quality = 0;
                                oneVideo.EyeImageHeader.Rotation = -1;
                                oneVideo.EyeImageHeader.RotationUncertainty = -1;

                                oneVideo.Eye = convertImageToRaw(rightImg);

                                oneVideo.Header.RecordLength = Marshal.SizeOf(oneVideo);

                                record = oneVideo;
                            }
                        }
                    }
                    // These bytes become the frame sent below; a marshalling failure leaves
                    // CurrentFrame null.
                    CurrentFrame = convertRecordToByteArray(record);
                }
            Done: ;
            }
            catch (Exception ex)
            {
                log.Error("IrisDeviceObject.GetFrame exception: ", ex);
                CurrentFrame = null;
            }

            // Sent through the video socket server whether or not a frame was built.
            SendVideoFrame(getFrameRequest, "ISO_IEC_19794_6_2005", VideoSocketServer);
        }

        // ============= GetSample ====================
        public override void GetSample(BERRequest getSampleRequest)
        {
            log.Debug("IrisDeviceObject.GetSample: Start");

            // An existing SampleFrame is resent as is; a new one is assembled only while
            // SampleFrame is null, from the sample bitmaps the worker stored.
            if (SampleFrame != null)
            {
                SendVideoFrame(getSampleRequest, "ISO_IEC_19794_6_2005", SampleSocketServer);
            }
            else
            {
                try
                {
                    Bitmap rightImg = null;
                    Bitmap leftImg = null;

                    // Only the references are taken under thisLock; the encoding below works on
                    // them outside the lock.
                    lock (this.thisLock)
                    {
                        rightImg = this.rightSample;
                        leftImg = this.leftSample;
                    }

                    // Same selection as GetFrame, but both sample fields are read whatever the
                    // position, so for example a LeftIris capture holding only a right sample ends
                    // at the no-images branch.
                    if ((capturePosition != BiometricPositionType.Unknown)
                        || (leftImg == null && rightImg == null))
                    {
                        if (((capturePosition != BiometricPositionType.LeftIris)
                             || leftImg == null)
                            && ((capturePosition != BiometricPositionType.RightIris)
                                || rightImg == null))
                        {
                            log.Debug("IrisDeviceObject.GetSample: No images available.");
                            goto Done;
                        }
                    }

                    {
                        Object record = null;

                        if ((capturePosition == BiometricPositionType.Unknown)
                            && (leftImg != null)
                            && (rightImg != null))
                        {
                            IirTwoSampleRecord twoSample = new IirTwoSampleRecord();
                            twoSample.Header = new IirRecordHeader();
                            ((RecordHeader)twoSample.Header).FormatId = "IIR";
                            ((RecordHeader)twoSample.Header).FormatVersion = "010";
                            twoSample.Header.CaptureDeviceId = 0;
                            twoSample.Header.NumEyes = 2;
                            twoSample.Header.RecordHeaderLength = 45;
                            twoSample.Header.IrisProperties = 21;
                            // The two-eye header carries only the left eye's expected diameter, 0
                            // if that eye failed in captureImages; each eye's quality goes in its
                            // own image header.
                            twoSample.Header.IrisDiameter = (short)this.LeftEyeQuality.ExpectedIrisDiameter;
                            twoSample.Header.ImageFormat = 2;
                            twoSample.Header.Width = (short)leftImg.Width;
                            twoSample.Header.Height = (short)leftImg.Height;
                            twoSample.Header.IntensityDepth = 8;
                            twoSample.Header.ImageTranform = 0;
                            twoSample.Header.UniqueDeviceID = "D" + serialNumber;

                            twoSample.LeftEyeSubTypeHeader = new IirSubtypeHeader();
                            twoSample.LeftEyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_LEFT;
                            twoSample.LeftEyeSubTypeHeader.NumberOfImages = 1;

                            twoSample.LeftEyeImageHeader = new IirImageHeader();
                            // For a 640x480 crop this gives 640 * 480 = 307200 bytes, the length
                            // convertImageToRaw returns.
                            twoSample.LeftEyeImageHeader.ImageLength = leftImg.Width * leftImg.Height;
                            twoSample.LeftEyeImageHeader.ImageNumber = 1;
                            twoSample.LeftEyeImageHeader.Quality = (byte)this.LeftEyeQuality.IrisQualityScore;
                            twoSample.LeftEyeImageHeader.Rotation = -1;
                            twoSample.LeftEyeImageHeader.RotationUncertainty = -1;

                            twoSample.LeftEye = convertImageToRaw(leftImg);

                            twoSample.RightEyeSubTypeHeader = new IirSubtypeHeader();
                            twoSample.RightEyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_RIGHT;
                            twoSample.RightEyeSubTypeHeader.NumberOfImages = 1;

                            twoSample.RightEyeImageHeader = new IirImageHeader();
                            twoSample.RightEyeImageHeader.ImageLength = rightImg.Width * rightImg.Height;
                            twoSample.RightEyeImageHeader.ImageNumber = 1;
                            twoSample.RightEyeImageHeader.Quality = (byte)this.RightEyeQuality.IrisQualityScore;
                            twoSample.RightEyeImageHeader.Rotation = -1;
                            twoSample.RightEyeImageHeader.RotationUncertainty = -1;

                            twoSample.RightEye = convertImageToRaw(rightImg);

                            twoSample.Header.RecordLength = Marshal.SizeOf(twoSample);

                            record = twoSample;
                        }
                        else
                        {
                            if (((capturePosition == BiometricPositionType.Unknown)
                                 || (capturePosition == BiometricPositionType.LeftIris))
                                && (leftImg != null))
                            {
                                // One sample.left
                                IirOneSampleRecord oneSample = new IirOneSampleRecord();
                                oneSample.Header = new IirRecordHeader();
                                ((RecordHeader)oneSample.Header).FormatId = "IIR";
                                ((RecordHeader)oneSample.Header).FormatVersion = "010";
                                oneSample.Header.CaptureDeviceId = 0;
                                oneSample.Header.NumEyes = 1;
                                oneSample.Header.RecordHeaderLength = 45;
                                oneSample.Header.IrisProperties = 21;
                                oneSample.Header.IrisDiameter = (short)this.LeftEyeQuality.ExpectedIrisDiameter;
                                oneSample.Header.ImageFormat = 2;
                                oneSample.Header.Width = (short)leftImg.Width;
                                oneSample.Header.Height = (short)leftImg.Height;
                                oneSample.Header.IntensityDepth = 8;
                                oneSample.Header.ImageTranform = 0;
                                oneSample.Header.UniqueDeviceID = "D" + serialNumber;

                                oneSample.EyeSubTypeHeader = new IirSubtypeHeader();
                                oneSample.EyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_LEFT;
                                oneSample.EyeSubTypeHeader.NumberOfImages = 1;

                                oneSample.EyeImageHeader = new IirImageHeader();
                                oneSample.EyeImageHeader.ImageLength = leftImg.Width * leftImg.Height;
                                oneSample.EyeImageHeader.ImageNumber = 1;
                                oneSample.EyeImageHeader.Quality = (byte)this.LeftEyeQuality.IrisQualityScore;
                                oneSample.EyeImageHeader.Rotation = -1;
                                oneSample.EyeImageHeader.RotationUncertainty = -1;

                                oneSample.Eye = convertImageToRaw(leftImg);

                                oneSample.Header.RecordLength = Marshal.SizeOf(oneSample);

                                record = oneSample;
                            }
                            else
                            {
                                if (((capturePosition == BiometricPositionType.Unknown)
                                     || (capturePosition == BiometricPositionType.RightIris))
                                    && (rightImg != null))
                                {
                                    // One sample.right
                                    IirOneSampleRecord oneSample = new IirOneSampleRecord();
                                    oneSample.Header = new IirRecordHeader(); 
                                    ((RecordHeader)oneSample.Header).FormatId = "IIR";
                                    ((RecordHeader)oneSample.Header).FormatVersion = "010";
                                    oneSample.Header.CaptureDeviceId = 0;
                                    oneSample.Header.NumEyes = 1;
                                    oneSample.Header.RecordHeaderLength = 45;
                                    oneSample.Header.IrisProperties = 21;
                                    oneSample.Header.IrisDiameter = (short)this.RightEyeQuality.ExpectedIrisDiameter;
                                    oneSample.Header.ImageFormat = 2;
                                    oneSample.Header.Width = (short)rightImg.Width;
                                    oneSample.Header.Height = (short)rightImg.Height;
                                    oneSample.Header.IntensityDepth = 8;
                                    oneSample.Header.ImageTranform = 0;
                                    oneSample.Header.UniqueDeviceID = "D" + serialNumber;

                                    oneSample.EyeSubTypeHeader = new IirSubtypeHeader();
                                    oneSample.EyeSubTypeHeader.Subtype = IrisSubtype.SUBTYPE_RIGHT;
                                    oneSample.EyeSubTypeHeader.NumberOfImages = 1;

                                    oneSample.EyeImageHeader = new IirImageHeader();
                                    oneSample.EyeImageHeader.ImageLength = rightImg.Width * rightImg.Height;
                                    oneSample.EyeImageHeader.ImageNumber = 1;
                                    oneSample.EyeImageHeader.Quality = (byte)this.RightEyeQuality.IrisQualityScore;
                                    oneSample.EyeImageHeader.Rotation = -1;
                                    oneSample.EyeImageHeader.RotationUncertainty = -1;

                                    oneSample.Eye = convertImageToRaw(rightImg);

                                    oneSample.Header.RecordLength = Marshal.SizeOf(oneSample);

                                    record = oneSample;
                                }
                            }
                        }
                        // Once stored, later calls take the resend branch at the top while
                        // SampleFrame stays non-null.
                        SampleFrame = convertRecordToByteArray(record);
                    }
                Done: ;
                }
                catch (Exception ex)
                {
                    log.Error("IrisDeviceObject.GetSample exception: ", ex);
                    SampleFrame = null;
                }

                // Sent through the sample socket server even when SampleFrame is null because no
                // sample fit the position.
                SendVideoFrame(getSampleRequest, "ISO_IEC_19794_6_2005", SampleSocketServer);
            }

            log.Debug("IrisDeviceObject.GetSample: End");
        }
    }
}
