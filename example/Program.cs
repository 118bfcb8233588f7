/*
 * Acts as a client of the running servers. It asks the Device Manager for its devices, then works
 * the first device's command port: it subscribes, starts capture, polls live frames until the
 * capture-complete event arrives, fetches the sample, writes it to a file and stops capture. The
 * agents' event handlers store replies in local variables that the main thread polls through
 * Await, which has a 30000 ms (30 s) deadline. Each handler is attached before its request is
 * sent, so a quick reply is not missed. Main returns 0 on success, including when there are no
 * devices, and 1 on a SocketAgentException or a timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Peltevel.Gov.OBBERIA.EC.Entities;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.SocketAgents;
using Peltevel.Gov.OBBERIA.EC.SocketAgents.Delegates;

namespace SocketAgentsExample
{
    /// <summary>
    /// A client of the running VDM: finds the camera through the Device Manager, captures both
    /// irises while it shows the live video, and writes the captured ISO/IEC 19794-6 record to a
    /// file. Usage: SocketAgentsExample.exe [sample file] (default sample.iir).
    /// </summary>
    class Program
    {
        private const string DeviceManagerServer = "127.0.0.1";
        private static readonly List<int> DeviceManagerPorts = new List<int> { 47001, 47002, 47003 };
        private const int Timeout = 30000;

        /// <summary>
        /// Only these two exception types are turned into exit code 1. Any other exception
        /// propagates out of Main unhandled.
        /// </summary>
        static int Main(string[] args)
        {
            string sampleFile = args.Length > 0 ? args[0] : "sample.iir";
            try
            {
                Run(sampleFile);
                return 0;
            }
            catch (SocketAgentException exception)
            {
                Console.WriteLine("SocketAgentException ({0}): {1}", exception.Type, exception.Reason);
                return 1;
            }
            catch (TimeoutException exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        private static void Run(string sampleFile)
        {
            // The Device Manager: its devices, then its arrival and removal notices.
            var deviceManager = new DeviceManagerSocketAgent(DeviceManagerServer, DeviceManagerPorts);
            ClientCommandResponse devicesInfo = null;
            deviceManager.OnDevicesInfoCommandResponse += response => devicesInfo = response;
            deviceManager.OnDeviceArrivalEventRequest += request => Console.WriteLine("Arrival notice: {0} {1} serial {2} at {3}", request.Arrival.DeviceMake, request.Arrival.DeviceModel, request.Arrival.SerialNumber, request.Arrival.DeviceURI);
            deviceManager.OnDeviceRemovalEventRequest += request => Console.WriteLine("Removal notice: {0}", request.Removal.DeviceURI);
            string id = Guid.NewGuid().ToString();
            deviceManager.SendRequest(Request(MessageType.ClientCommandRequest, id, new ClientCommandRequest { RequestId = id }));
            Await(() => devicesInfo != null, "the Device Manager's devices");
            // A null Devices array counts as empty. With zero devices the program prints "Devices:
            // 0" and returns at 363, sending no device commands, and exits with 0.
            var devices = devicesInfo.Devices ?? new DeviceManagerEventRequestArrival[0];
            Console.WriteLine("Devices: {0}", devices.Length);
            foreach (var device in devices)
            {
                Console.WriteLine("  {0} {1} serial {2} at {3}", device.DeviceMake, device.DeviceModel, device.SerialNumber, device.DeviceURI);
            }
            if (devices.Length == 0)
            {
                return;
            }

            // The device's commands.
            var commands = new XmlSocketAgent(Host(devices[0].DeviceURI), Port(devices[0].DeviceURI));
            // Replies are keyed by RequestId. The handler and Command's check both take this lock.
            var replies = new Dictionary<string, DeviceCommandResponse>();
            // One handler serves three response events. Each reply is stored under its own
            // RequestId, so Command finds its reply whichever event delivered it.
            DeviceCommandResponseHandler reply = response => { lock (replies) replies[response.RequestId] = response; };
            commands.OnSubscriptionResponse += reply;
            commands.OnStartCaptureResponse += reply;
            commands.OnStopCaptureResponse += reply;
            DeviceEventRequest captureComplete = null;
            commands.OnCaptureCompleteEventRequest += request =>
            {
                // The event is answered with its own RequestId as CorrelationID first. Only then
                // is captureComplete set, which ends the preview loop at 390.
                commands.SendRequest(new SocketMessage { IsRequest = false, MessageType = MessageType.DeviceCaptureCompleteEventResponse, CorrelationID = request.RequestId, Message = Xml(new DeviceEventResponse { RequestId = request.RequestId }) });
                captureComplete = request;
            };

            Command(commands, replies, "Subscribe", MessageType.DeviceSubscriptionRequest, new DeviceCommandRequest { Subscribe = new DeviceCommandRequestSubscribe() });
            var started = Command(commands, replies, "Start capture", MessageType.DeviceStartCaptureRequest, new DeviceCommandRequest { StartCapture = new DeviceCommandRequestStartCapture { BiometricPosition = BiometricPositionType.Unknown } });

            // Live preview until the capture completes.
            if (started.Return.Value == ReturnValueCode.Success)
            {
                var video = new VideoSocketAgent(Host(started.Video.VideoURI), Port(started.Video.VideoURI));
                int frames = 0;
                // Interlocked.Increment gives each frame a distinct number even if frame handlers
                // overlap.
                video.OnVideoFrameResponse += frame => Console.WriteLine("Live frame {0}: {1}", Interlocked.Increment(ref frames), Describe(frame));
                // This loop keeps its own deadline instead of using Await, because it must send a
                // request on every pass.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
                while (captureComplete == null)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException("No answer: the capture-complete event");
                    }
                    // Each pass makes a fresh RequestId and uses it as the CorrelationID. At one
                    // request every 200 ms, at most about 30000 / 200 = 150 frame requests go out
                    // before the timeout.
                    var frameRequest = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = BERRequestCode.NextFrame };
                    video.SendRequest(new SocketMessage { IsRequest = true, MessageType = MessageType.MdmRequestLivePreview, CorrelationID = frameRequest.RequestId, Message = frameRequest.Serialize() });
                    Thread.Sleep(200);
                }
                Console.WriteLine("Capture complete: sample at {0}", captureComplete.CaptureComplete.SampleURI);

                // The sample named by the capture-complete event.
                var samples = new SampleSocketAgent(Host(captureComplete.CaptureComplete.SampleURI), Port(captureComplete.CaptureComplete.SampleURI));
                BERResponse sample = null;
                samples.OnSampleResponse += response => sample = response;
                var sampleRequest = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = BERRequestCode.CurrentFrame };
                samples.SendRequest(new SocketMessage { IsRequest = true, MessageType = MessageType.MdmRequestSample, CorrelationID = sampleRequest.RequestId, Message = sampleRequest.Serialize() });
                Await(() => sample != null, "the sample");
                // The file is written only for a successful sample. Otherwise it is left
                // untouched, and Describe prints the return codes.
                if (sample.Return.ReturnValue == ReturnValueCode.Success)
                {
                    File.WriteAllBytes(sampleFile, sample.BiometricSample.Data);
                }
                Console.WriteLine("Sample {0}: {1}", sampleFile, Describe(sample));
            }

            // Stop capture is sent whether or not start succeeded, but it is not reached if a
            // timeout or an error was thrown earlier.
            Command(commands, replies, "Stop capture", MessageType.DeviceStopCaptureRequest, new DeviceCommandRequest { StopCapture = new DeviceCommandRequestStopCapture() });
        }

        private static DeviceCommandResponse Command(XmlSocketAgent agent, Dictionary<string, DeviceCommandResponse> replies, string name, MessageType type, DeviceCommandRequest request)
        {
            // Any RequestId already set on the request is overwritten, so each command waits for a
            // reply to its own fresh id.
            request.RequestId = Guid.NewGuid().ToString();
            agent.SendRequest(Request(type, request.RequestId, request));
            // The wait holds the lock only while checking, so the handler can still store replies
            // in between.
            Await(() => { lock (replies) return replies.ContainsKey(request.RequestId); }, "the reply to " + name);
            DeviceCommandResponse response = replies[request.RequestId];
            Console.WriteLine("{0}: {1} {2}{3}", name, response.Return.Value, response.Return.FailureReason, response.Video != null && response.Video.VideoURI != null ? ", video at " + response.Video.VideoURI : string.Empty);
            return response;
        }

        /// <summary>
        /// The return codes, and the header of the ISO/IEC 19794-6 record a frame or sample holds.
        /// </summary>
        private static string Describe(BERResponse response)
        {
            byte[] data = response.BiometricSample == null ? null : response.BiometricSample.Data;
            if (data == null)
            {
                return string.Format("{0} {1}, no record", response.Return.ReturnValue, response.Return.FailureReason);
            }
            // The array is pinned so the garbage collector cannot move it while its address is
            // read. PtrToStructure copies its leading bytes into an IirRecordHeader, and the pin
            // is freed right after.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            var header = (IirRecordHeader)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(IirRecordHeader));
            pinned.Free();
            return string.Format("{0} bytes, {1} {2}, {3} eye(s) of {4}x{5}", data.Length, header.FormatId, header.FormatVersion, header.NumEyes, header.Width, header.Height);
        }

        private static SocketMessage Request(MessageType type, string id, object message)
        {
            // Setting CorrelationID to the request's id is what lets a server route the reply back
            // to this connection.
            return new SocketMessage { IsRequest = true, MessageType = type, CorrelationID = id, Message = Xml(message) };
        }

        private static byte[] Xml(object message)
        {
            // The XML is sent as ASCII, the same encoding the servers use to decode it.
            return Encoding.ASCII.GetBytes(MessageSerializer.Serialize(message));
        }

        private static void Await(Func<bool> done, string what)
        {
            // Await checks done before the deadline, then sleeps 20 ms between checks. A
            // TimeoutException naming what was awaited reaches Main and gives exit code 1.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("No answer: " + what);
                }
                Thread.Sleep(20);
            }
        }

        private static string Host(string uri)
        {
            // With no ':' in the URI, LastIndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException, which Main does not catch.
            return uri.Substring(0, uri.LastIndexOf(':'));
        }

        private static int Port(string uri)
        {
            // The text after the last colon must be the port number alone. Anything else, such as
            // a trailing path, makes int.Parse throw FormatException.
            return int.Parse(uri.Substring(uri.LastIndexOf(':') + 1));
        }
    }
}
