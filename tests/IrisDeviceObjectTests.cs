/*
 * Drives one IrisDeviceObject over its loopback ports the way an enrolment client would, checking
 * command replies, capture-complete events, live video and sample records, and plug events.
 * IrisDeviceFixture is an xUnit class fixture, so one device and one camera file serve every test
 * in IrisDeviceObjectTests, and whatever state one test leaves in the device carries into the
 * next. DeviceClient sends XML commands on port 47101 and pairs each reply with its request by
 * RequestId. Its static Frame and Sample open a new BER connection to 47102 or 47103 for each
 * request. IrisRecord reads the fixed-offset fields of the records that come back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using ALTELIO.MobileEyes.VendorDeviceManager.Iris;
using Peltevel.Gov.OBBERIA.EC.Entities;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.SocketAgents;
using Xunit;

namespace MobileEyesVDM.Tests
{
    /// <summary>
    /// One device object, created as the program creates it, with the stand-in camera plugged.
    /// </summary>
    public sealed class IrisDeviceFixture : IDisposable
    {
        public readonly string CameraFile = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N"));
        public readonly IrisDeviceObject Device;
        public readonly ConcurrentQueue<DeviceManagerEventRequest> Arrivals = new ConcurrentQueue<DeviceManagerEventRequest>();
        public readonly ConcurrentQueue<DeviceManagerEventRequest> Removals = new ConcurrentQueue<DeviceManagerEventRequest>();

        public IrisDeviceFixture()
        {
            // The file and the variable must exist before the device is constructed; the
            // constructor then waits on DeviceConnected, passed as a method group, before any test
            // runs.
            File.WriteAllText(CameraFile, "plugged");
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", CameraFile);
            Device = new IrisDeviceObject();
            // Arrival and removal events are queued from the moment the device exists, so the
            // queues may already hold events from startup; the plug test drains Arrivals before it
            // waits.
            Device.OnDeviceArrivalEventRequest += Arrivals.Enqueue;
            Device.OnDeviceRemovalEventRequest += Removals.Enqueue;
            Assert.True(Wait.Until(Device.DeviceConnected));
        }

        public void Dispose()
        {
            Device.ShutdownDevice();
            File.Delete(CameraFile);
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", null);
        }
    }

    /// <summary>
    /// A client of the device's three ports, driven as an enrolment client drives it.
    /// </summary>
    internal sealed class DeviceClient
    {
        /// <summary>
        /// 47101 carries XML commands and events, 47102 live video, and 47103 the captured sample;
        /// the tests expect the URIs the device hands out to name these ports.
        /// </summary>
        public const int XmlPort = 47101, VideoPort = 47102, SamplePort = 47103;

        public readonly XmlSocketAgent Agent = new XmlSocketAgent("127.0.0.1", XmlPort);
        public readonly ConcurrentQueue<DeviceEventRequest> CaptureCompletes = new ConcurrentQueue<DeviceEventRequest>();
        /// <summary>
        /// While true, each capture-complete event is answered at once from inside the event
        /// handler, which frees the device for the next start.
        /// </summary>
        public bool AnswerCaptureComplete = true;
        /// <summary>
        /// Keyed by RequestId; each of the four response events stores its reply here, and Send
        /// waits for its own id to appear.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceCommandResponse> _Responses = new ConcurrentDictionary<string, DeviceCommandResponse>();

        public DeviceClient()
        {
            Agent.OnSubscriptionResponse += r => _Responses[r.RequestId] = r;
            Agent.OnStartCaptureResponse += r => _Responses[r.RequestId] = r;
            Agent.OnForceCaptureResponse += r => _Responses[r.RequestId] = r;
            Agent.OnStopCaptureResponse += r => _Responses[r.RequestId] = r;
            Agent.OnCaptureCompleteEventRequest += e =>
            {
                // The event is queued before it is answered, so AwaitCaptureComplete still finds
                // it even though the reply has already gone out.
                CaptureCompletes.Enqueue(e);
                if (AnswerCaptureComplete)
                {
                    Answer(e);
                }
            };
        }

        public DeviceCommandResponse Send(MessageType type, DeviceCommandRequest request)
        {
            // A fresh GUID is written both into the XML body and into CorrelationID, so the reply
            // can be found by this id.
            request.RequestId = Guid.NewGuid().ToString();
            Agent.SendRequest(new SocketMessage { IsRequest = true, MessageType = type, CorrelationID = request.RequestId, Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(request)) });
            // Waits up to 20000 for a handler to store a reply with this id; without one the test
            // fails with a message naming the message type.
            Assert.True(Wait.Until(() => _Responses.ContainsKey(request.RequestId), 20000), type + " got no response");
            return _Responses[request.RequestId];
        }

        public DeviceCommandResponse Start(BiometricPositionType position = BiometricPositionType.Unknown, params BiometricPositionType[] missing)
        {
            var startCapture = new DeviceCommandRequestStartCapture { BiometricPosition = position };
            // Each missing position becomes one MissingBiometric entry; with no extra arguments
            // the array is empty, and the tests then expect both eyes.
            startCapture.MissingBiometrics = Array.ConvertAll(missing, m => new DeviceCommandRequestStartCaptureMissingBiometric { BiometricPosition = m });
            return Send(MessageType.DeviceStartCaptureRequest, new DeviceCommandRequest { StartCapture = startCapture });
        }

        public DeviceCommandResponse Stop()
        {
            return Send(MessageType.DeviceStopCaptureRequest, new DeviceCommandRequest { StopCapture = new DeviceCommandRequestStopCapture() });
        }

        public DeviceCommandResponse Force()
        {
            return Send(MessageType.DeviceForceCaptureRequest, new DeviceCommandRequest { ForceCapture = new DeviceCommandRequestForceCapture() });
        }

        public void Answer(DeviceEventRequest captureComplete)
        {
            // A response message (IsRequest false) whose CorrelationID and RequestId repeat the
            // event's id; the tests rely on this reply to release the device.
            Agent.SendRequest(new SocketMessage { IsRequest = false, MessageType = MessageType.DeviceCaptureCompleteEventResponse, CorrelationID = captureComplete.RequestId, Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(new DeviceEventResponse { RequestId = captureComplete.RequestId })) });
        }

        public static BERResponse Frame(BERRequestCode code)
        {
            // A new video connection for each call, disconnected once the frame has arrived; the
            // reply must echo the request id.
            var agent = new VideoSocketAgent("127.0.0.1", VideoPort);
            BERResponse frame = null;
            agent.OnVideoFrameResponse += r => frame = r;
            var request = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = code };
            agent.SendRequest(new SocketMessage { IsRequest = true, MessageType = MessageType.MdmRequestLivePreview, CorrelationID = request.RequestId, Message = request.Serialize() });
            Assert.True(Wait.Until(() => frame != null));
            agent.Disconnect();
            Assert.Equal(request.RequestId, frame.RequestId);
            return frame;
        }

        public static BERResponse Sample()
        {
            // The same pattern on the sample port, always asking for CurrentFrame; unlike Frame,
            // it does not compare the reply's id.
            var agent = new SampleSocketAgent("127.0.0.1", SamplePort);
            BERResponse sample = null;
            agent.OnSampleResponse += r => sample = r;
            var request = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = BERRequestCode.CurrentFrame };
            agent.SendRequest(new SocketMessage { IsRequest = true, MessageType = MessageType.MdmRequestSample, CorrelationID = request.RequestId, Message = request.Serialize() });
            Assert.True(Wait.Until(() => sample != null));
            agent.Disconnect();
            return sample;
        }
    }

    /// <summary>
    /// Reads the fields of an ISO/IEC 19794-6:2005 record that the tests check.
    /// </summary>
    internal sealed class IrisRecord
    {
        /// <summary>
        /// The readers assume a 45-byte record header, then for each eye a 14-byte eye header
        /// followed by Width*Height image bytes.
        /// </summary>
        private readonly byte[] _Data;

        public IrisRecord(byte[] data)
        {
            _Data = data;
        }

        public string FormatId { get { return Encoding.ASCII.GetString(_Data, 0, 4); } }
        public string FormatVersion { get { return Encoding.ASCII.GetString(_Data, 4, 4); } }
        /// <summary>
        /// Multi-byte fields are read with BitConverter, so in the host's byte order.
        /// </summary>
        public int RecordLength { get { return BitConverter.ToInt32(_Data, 8); } }
        public int NumEyes { get { return _Data[14]; } }
        public int Width { get { return BitConverter.ToInt16(_Data, 23); } }
        public int Height { get { return BitConverter.ToInt16(_Data, 25); } }
        public int IrisDiameter { get { return BitConverter.ToInt16(_Data, 19); } }

        private int EyeStart(int eye)
        {
            // Assumes every eye image is exactly Width*Height bytes; for 320x240, eye 0 starts at
            // 45 and eye 1 at 45 + 14 + 76800 = 76859.
            return 45 + eye * (14 + Width * Height);
        }

        /// <summary>
        /// Within an eye header the subtype is at +0, the quality at +5 and the image length, a
        /// 32-bit value, at +10.
        /// </summary>
        public IrisSubtype Subtype(int eye) { return (IrisSubtype)_Data[EyeStart(eye)]; }
        public int Quality(int eye) { return _Data[EyeStart(eye) + 5]; }
        public int ImageLength(int eye) { return BitConverter.ToInt32(_Data, EyeStart(eye) + 10); }
    }

    public class IrisDeviceObjectTests : IClassFixture<IrisDeviceFixture>
    {
        private readonly IrisDeviceFixture _Fixture;

        public IrisDeviceObjectTests(IrisDeviceFixture fixture)
        {
            _Fixture = fixture;
            // Runs before each test, since xUnit builds the test class per test; tests that need a
            // capture still running when their next command arrives raise the count to 200
            // afterwards.
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "20");
        }

        private static DeviceEventRequest AwaitCaptureComplete(DeviceClient client)
        {
            DeviceEventRequest captureComplete = null;
            // Takes one event off the client's queue, so each call consumes exactly one
            // capture-complete; waits up to 20000.
            Assert.True(Wait.Until(() => client.CaptureCompletes.TryDequeue(out captureComplete), 20000));
            return captureComplete;
        }

        [Fact]
        public void SubscribeIsAnsweredUnknownBadArgumentNotDetected()
        {
            var response = new DeviceClient().Send(MessageType.DeviceSubscriptionRequest, new DeviceCommandRequest { Subscribe = new DeviceCommandRequestSubscribe() });
            Assert.Equal(ReturnValueCode.Unknown, response.Return.Value);
            Assert.Equal(FailureReasonCode.BadArgument, response.Return.FailureReason);
            Assert.False(response.State.Detected);
        }

        [Fact]
        public void StartCaptureGivesTheVideoUriAndASecondStartIsRefused()
        {
            // 200 frames keep the first capture running, so the second Start finds the device busy
            // and is refused with AlreadyStarted.
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "200");
            var client = new DeviceClient();
            var response = client.Start();
            Assert.Equal(ReturnValueCode.Success, response.Return.Value);
            Assert.Equal("127.0.0.1:47102", response.Video.VideoURI);

            var second = client.Start();
            Assert.Equal(ReturnValueCode.Failure, second.Return.Value);
            Assert.Equal(FailureReasonCode.AlreadyStarted, second.Return.FailureReason);

            // Stop succeeds once; a second Stop finds nothing running.
            Assert.Equal(ReturnValueCode.Success, client.Stop().Return.Value);
            Assert.Equal(FailureReasonCode.AlreadyStopped, client.Stop().Return.FailureReason);
        }

        [Fact]
        public void LiveVideoGivesTwoEyeRecordsOf320x240()
        {
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "200");
            var client = new DeviceClient();
            client.Start();
            // Half a second of capture lets live frames reach the video port before NextFrame is
            // requested.
            System.Threading.Thread.Sleep(500);
            var frame = DeviceClient.Frame(BERRequestCode.NextFrame);
            client.Stop();

            Assert.Equal(ReturnValueCode.Success, frame.Return.ReturnValue);
            Assert.Equal("ISO_IEC_19794_6_2005", frame.BiometricSample.Format);
            var record = new IrisRecord(frame.BiometricSample.Data);
            Assert.Equal("IIR\0", record.FormatId);
            Assert.Equal("010\0", record.FormatVersion);
            Assert.Equal(2, record.NumEyes);
            // Live records are 320x240, while captured samples, checked below, are 640x480.
            Assert.Equal(320, record.Width);
            Assert.Equal(240, record.Height);
            // Left eye first, then right, each with its own headers; the length is the whole record.
            Assert.Equal(IrisSubtype.SUBTYPE_LEFT, record.Subtype(0));
            Assert.Equal(IrisSubtype.SUBTYPE_RIGHT, record.Subtype(1));
            Assert.Equal(320 * 240, record.ImageLength(1));
            // 45 + 2 * (14 + 76800) = 153673 bytes; the header's length field and the actual byte
            // count must both equal this two-eye layout.
            Assert.Equal(45 + 2 * (14 + 320 * 240), record.RecordLength);
            Assert.Equal(record.RecordLength, frame.BiometricSample.Data.Length);
        }

        [Fact]
        public void CaptureCompleteNamesTheSampleAndItsReplyReleasesTheDevice()
        {
            var client = new DeviceClient();
            // With the 20 frames from the constructor the capture ends on its own, and the client
            // answers its capture-complete automatically.
            client.Start();
            var captureComplete = AwaitCaptureComplete(client);
            Assert.Equal("127.0.0.1:47103", captureComplete.CaptureComplete.SampleURI);

            // Without the reply the device would hold its state for 10 s before a new start.
            var watch = Stopwatch.StartNew();
            Assert.Equal(ReturnValueCode.Success, client.Start().Return.Value);
            Assert.True(watch.ElapsedMilliseconds < 5000, watch.ElapsedMilliseconds + " ms");
            // Waits for the second capture to finish too, so the shared device is not left
            // mid-capture.
            AwaitCaptureComplete(client);
        }

        [Fact]
        public void TheSampleHoldsBothCapturedEyesWithTheirQuality()
        {
            var client = new DeviceClient();
            client.Start();
            AwaitCaptureComplete(client);
            // Fetched after the capture-complete, over a separate connection to the sample port.
            var sample = DeviceClient.Sample();

            Assert.Equal(ReturnValueCode.Success, sample.Return.ReturnValue);
            var record = new IrisRecord(sample.BiometricSample.Data);
            Assert.Equal("IIR\0", record.FormatId);
            Assert.Equal(2, record.NumEyes);
            // 640x480 here, against the 320x240 of live video.
            Assert.Equal(640, record.Width);
            Assert.Equal(480, record.Height);
            Assert.InRange(record.Quality(0), 1, 100);
            Assert.InRange(record.Quality(1), 1, 100);
            Assert.True(record.IrisDiameter > 0);
        }

        [Fact]
        public void WithNoPositionAMissingIrisLeavesTheOtherEye()
        {
            var client = new DeviceClient();
            // With the position Unknown and RightIris marked missing, the record holds one eye,
            // the left; the next start swaps which eye is missing.
            client.Start(BiometricPositionType.Unknown, BiometricPositionType.RightIris);
            AwaitCaptureComplete(client);
            var record = new IrisRecord(DeviceClient.Sample().BiometricSample.Data);
            Assert.Equal(1, record.NumEyes);
            Assert.Equal(IrisSubtype.SUBTYPE_LEFT, record.Subtype(0));

            // The same client starts again at once; this works because the first capture-complete
            // was answered automatically.
            client.Start(BiometricPositionType.Unknown, BiometricPositionType.LeftIris);
            AwaitCaptureComplete(client);
            record = new IrisRecord(DeviceClient.Sample().BiometricSample.Data);
            Assert.Equal(1, record.NumEyes);
            Assert.Equal(IrisSubtype.SUBTYPE_RIGHT, record.Subtype(0));
        }

        [Fact]
        public void ForceCaptureEndsTheCaptureWithCaptureCompleteAndIsRefusedWhileIdle()
        {
            Environment.SetEnvironmentVariable("MOBILEEYES_CAPTURE_FRAMES", "200");
            var client = new DeviceClient();
            Assert.Equal(FailureReasonCode.AlreadyStopped, client.Force().Return.FailureReason);

            client.Start();
            var watch = Stopwatch.StartNew();
            // With 200 frames the capture would still be running; Force must answer within 5 s and
            // end it, and a capture-complete naming the sample port follows.
            var response = client.Force();
            Assert.Equal(ReturnValueCode.Success, response.Return.Value);
            Assert.True(watch.ElapsedMilliseconds < 5000, watch.ElapsedMilliseconds + " ms");
            Assert.Equal("127.0.0.1:47103", AwaitCaptureComplete(client).CaptureComplete.SampleURI);
        }

        [Fact]
        public void CurrentFrameServesTheSampleOnlyOnceOneIsTaken()
        {
            var client = new DeviceClient();
            client.Start();
            AwaitCaptureComplete(client);
            // The capture-complete reply dropped any earlier sample.
            var frame = DeviceClient.Frame(BERRequestCode.CurrentFrame);
            Assert.Equal(ReturnValueCode.Failure, frame.Return.ReturnValue);
            Assert.Null(frame.BiometricSample.Data);

            // Taking the sample over the sample port is what lets CurrentFrame on the video port
            // return data, and that data must be the same record byte for byte.
            var sample = DeviceClient.Sample();
            frame = DeviceClient.Frame(BERRequestCode.CurrentFrame);
            Assert.Equal(ReturnValueCode.Success, frame.Return.ReturnValue);
            Assert.Equal(sample.BiometricSample.Data, frame.BiometricSample.Data);
        }

        [Fact]
        public void PluggingTheCameraRaisesArrivalAndUnpluggingRemoval()
        {
            // Deleting the file unplugs the camera for the shared device; the removal event
            // carries the URI of the XML port.
            File.Delete(_Fixture.CameraFile);
            DeviceManagerEventRequest removal = null;
            Assert.True(Wait.Until(() => _Fixture.Removals.TryDequeue(out removal)));
            Assert.Equal("127.0.0.1:47101", removal.Removal.DeviceURI);
            Assert.False(_Fixture.Device.DeviceConnected());

            // Drains arrivals queued earlier, reusing removal as the out variable, so the wait
            // below sees only the new plug-in.
            while (_Fixture.Arrivals.TryDequeue(out removal))
            {
            }
            // Re-plugging also leaves the camera present for the later tests that share the
            // fixture.
            File.WriteAllText(_Fixture.CameraFile, "plugged");
            DeviceManagerEventRequest arrival = null;
            Assert.True(Wait.Until(() => _Fixture.Arrivals.TryDequeue(out arrival)));
            Assert.Equal("ALTELIO", arrival.Arrival.DeviceMake);
            Assert.Equal("MobileEyes", arrival.Arrival.DeviceModel);
            // The serial is the decimal number that the camera wrapper reports as SerialNumberMe.
            Assert.Equal("10234", arrival.Arrival.SerialNumber);
            Assert.Equal("127.0.0.1:47101", arrival.Arrival.DeviceURI);
            Assert.Equal("2.0", arrival.Arrival.HardwareRev);
            // The capabilities advertise the 640x480 sample size and the 320x240 video size seen
            // in the records above.
            Assert.Equal(SizeType.c640x480, arrival.Arrival.Capabilities.SampleFormats[0].Size);
            Assert.Equal(SizeType.c320x240, arrival.Arrival.Capabilities.VideoFormats[0].FrameType.Size);
        }
    }
}
