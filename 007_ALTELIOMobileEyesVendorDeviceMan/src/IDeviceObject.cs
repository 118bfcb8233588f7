/*
 * Declares what a device object offers: setup that reports an RME_Error, shutdown, and handlers
 * for subscription, capture, frame and sample requests.
 */
using libMobileEyes.Net;
using Peltevel.Gov.OBBERIA.EC.Messages;

namespace ALTELIO.MobileEyes.VendorDeviceManager
{
    public interface IDeviceObject
    {
        // Initialze the Device object
        RME_Error Initialize();
        void Shutdown();
        void Subscribe(DeviceCommandRequest subscriptionRequest);
        void StartCapture(DeviceCommandRequest startCaptureRequest);

        void ForceCapture(DeviceCommandRequest forceCaptureRequest);

        void StopCapture(DeviceCommandRequest stopCaptureRequest);

        /// <summary>
        /// Frame and sample requests arrive as BERRequest, not as the DeviceCommandRequest the
        /// methods above take.
        /// </summary>
        void GetFrame(BERRequest getFrameRequest);

        void GetSample(BERRequest getSampleRequest);
    }
}
