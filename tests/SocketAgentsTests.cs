/*
 * Checks the socket agents and readers at the byte level. A LoopbackPeer plays the remote end,
 * reading each request and writing raw replies, and the tests assert which typed event each agent
 * raises and with what content. Xml serializes a message to ASCII XML, Feed pushes bytes through a
 * reader as if a single socket read had delivered them, and Request wraps a body in a
 * SocketMessage. Other tests cover connection failures, port lists and how a response type is
 * resolved from the request that caused it. ClosedPort supplies a loopback port with nothing
 * listening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Peltevel.Gov.OBBERIA.EC.Entities;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.SocketAgents;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
using Xunit;

namespace MobileEyesVDM.Tests
{
    public class SocketAgentsTests
    {
        private static byte[] Xml(object message)
        {
            return Encoding.ASCII.GetBytes(MessageSerializer.Serialize(message));
        }

        private static byte[] Feed(BaseSocketReader reader, SocketState state, byte[] bytes)
        {
            // Copies to the start of ReadBuffer, so the bytes must fit in it; leftover bytes carry
            // over between calls, and a null result means no complete message yet.
            Array.Copy(bytes, state.ReadBuffer, bytes.Length);
            return reader.ParseRequest(bytes.Length, state);
        }

        private static SocketMessage Request(MessageType type, string id, byte[] message)
        {
            return new SocketMessage { IsRequest = true, MessageType = type, CorrelationID = id, Message = message };
        }

        [Fact]
        public void XmlSocketReaderJoinsSplitReadsAndSeparatesJoinedMessages()
        {
            var reader = new XmlSocketReader();
            var state = new SocketState();
            byte[] first = Xml(new DeviceEventResponse { RequestId = "first" });
            byte[] second = Xml(new DeviceEventResponse { RequestId = "second" });

            // The split works out as follows: bytes 0-2 and then 3-22 give nothing; the third read
            // carries byte 23 onward plus all of the second message and yields the first; a
            // zero-length call then returns the buffered second.
            Assert.Null(Feed(reader, state, first.Take(3).ToArray()));
            Assert.Null(Feed(reader, state, first.Skip(3).Take(20).ToArray()));
            byte[] joined = first.Skip(23).Concat(second).ToArray();
            Assert.Equal(first, Feed(reader, state, joined));
            Assert.Equal(second, reader.ParseRequest(0, state));
            // Nothing remains after both messages, so another empty call returns null.
            Assert.Null(reader.ParseRequest(0, state));
        }

        [Fact]
        public void XmlSocketAgentRaisesTheEventOfEachMessageKind()
        {
            using (var peer = new LoopbackPeer())
            {
                var agent = new XmlSocketAgent("127.0.0.1", peer.Port);
                var seen = new ConcurrentQueue<string>();
                agent.OnSubscriptionResponse += r => seen.Enqueue("Subscription " + r.RequestId);
                agent.OnStartCaptureResponse += r => seen.Enqueue("StartCapture " + r.RequestId);
                agent.OnForceCaptureResponse += r => seen.Enqueue("ForceCapture " + r.RequestId);
                agent.OnStopCaptureResponse += r => seen.Enqueue("StopCapture " + r.RequestId);
                agent.OnCaptureCompleteEventRequest += r => seen.Enqueue("CaptureComplete " + r.CaptureComplete.SampleURI);
                agent.OnDetectionEventRequest += r => seen.Enqueue("Detection " + r.RequestId);

                var commands = new Dictionary<string, MessageType>
                {
                    { "Subscription", MessageType.DeviceSubscriptionRequest },
                    { "StartCapture", MessageType.DeviceStartCaptureRequest },
                    { "ForceCapture", MessageType.DeviceForceCaptureRequest },
                    { "StopCapture", MessageType.DeviceStopCaptureRequest }
                };
                foreach (var command in commands)
                {
                    string id = Guid.NewGuid().ToString();
                    // All four commands share the DeviceCommandResponse reply class, so the agent
                    // has to choose the event from the request it sent with that id.
                    agent.SendRequest(Request(command.Value, id, Xml(new DeviceCommandRequest { RequestId = id })));
                    // The peer reads the request before replying, so every reply follows a request
                    // the agent has actually sent.
                    peer.Client.Receive(new byte[4096]);
                    peer.Send(Xml(new DeviceCommandResponse { RequestId = id }));
                    Assert.True(Wait.Until(() => seen.Contains(command.Key + " " + id)), command.Key);
                }

                // Unsolicited event requests from the peer; the two messages differ only in which
                // child element they set.
                peer.Send(Xml(new DeviceEventRequest { RequestId = "c", CaptureComplete = new DeviceEventRequestCaptureComplete { SampleURI = "127.0.0.1:9" } }));
                Assert.True(Wait.Until(() => seen.Contains("CaptureComplete 127.0.0.1:9")));
                peer.Send(Xml(new DeviceEventRequest { RequestId = "d", Detection = new DeviceEventRequestDetection() }));
                Assert.True(Wait.Until(() => seen.Contains("Detection d")));
                // Six entries means each message raised exactly one event and none raised a
                // second.
                Assert.Equal(6, seen.Count);
            }
        }

        [Fact]
        public void DeviceManagerSocketAgentRaisesItsEvents()
        {
            using (var peer = new LoopbackPeer())
            {
                var agent = new DeviceManagerSocketAgent("127.0.0.1", new List<int> { peer.Port });
                var seen = new ConcurrentQueue<string>();
                agent.OnDevicesInfoCommandResponse += r => seen.Enqueue("Devices " + r.Devices[0].SerialNumber);
                agent.OnDeviceArrivalEventRequest += r => seen.Enqueue("ArrivalRequest " + r.Arrival.DeviceURI);
                agent.OnDeviceRemovalEventRequest += r => seen.Enqueue("RemovalRequest " + r.Removal.DeviceURI);
                agent.OnHandshakeEventResponse += r => seen.Enqueue("VDMHandShakeEventRequest " + r.RequestId);
                agent.OnPingEventResponse += r => seen.Enqueue("VDMPingEventRequest " + r.RequestId);
                agent.OnDeviceArrivalEventResponse += r => seen.Enqueue("VDMArrivalEventRequest " + r.RequestId);
                agent.OnDeviceRemovalEventResponse += r => seen.Enqueue("VDMRemovalEventRequest " + r.RequestId);

                agent.SendRequest(Request(MessageType.ClientCommandRequest, "info", Xml(new ClientCommandRequest { RequestId = "info" })));
                peer.Client.Receive(new byte[4096]);
                // The Devices event reports the first device's serial number.
                peer.Send(Xml(new ClientCommandResponse { RequestId = "info", Devices = new[] { new DeviceManagerEventRequestArrival { SerialNumber = "10234" } } }));
                Assert.True(Wait.Until(() => seen.Contains("Devices 10234")));

                peer.Send(Xml(new DeviceManagerEventRequest { RequestId = "a", Arrival = new DeviceManagerEventRequestArrival { DeviceURI = "127.0.0.1:1" } }));
                Assert.True(Wait.Until(() => seen.Contains("ArrivalRequest 127.0.0.1:1")));
                peer.Send(Xml(new DeviceManagerEventRequest { RequestId = "r", Removal = new DeviceManagerEventRequestRemoval { DeviceURI = "127.0.0.1:1" } }));
                Assert.True(Wait.Until(() => seen.Contains("RemovalRequest 127.0.0.1:1")));

                // Every VDM request is answered with the same DeviceManagerEventResponse class,
                // and the expected label is the request type's name, so each reply must be routed
                // by its request.
                foreach (var type in new[] { MessageType.VDMHandShakeEventRequest, MessageType.VDMPingEventRequest, MessageType.VDMArrivalEventRequest, MessageType.VDMRemovalEventRequest })
                {
                    string id = Guid.NewGuid().ToString();
                    agent.SendRequest(Request(type, id, Xml(new DeviceManagerEventRequest { RequestId = id })));
                    peer.Client.Receive(new byte[4096]);
                    peer.Send(Xml(new DeviceManagerEventResponse { RequestId = id }));
                    Assert.True(Wait.Until(() => seen.Contains(type + " " + id)), type.ToString());
                }
                // Two incoming events, one command reply and four VDM replies make seven.
                Assert.Equal(7, seen.Count);
            }
        }

        [Fact]
        public void SampleSocketAgentReceivesASampleBiggerThanOneRead()
        {
            // 307259 random bytes from a fixed seed, more than one read holds, so the agent must
            // gather the reply over several reads.
            var data = new byte[640 * 480 + 59];
            new Random(5).NextBytes(data);
            using (var peer = new LoopbackPeer())
            {
                var agent = new SampleSocketAgent("127.0.0.1", peer.Port);
                BERResponse received = null;
                agent.OnSampleResponse += r => received = r;

                var request = new BERRequest { RequestId = "sample-1", RequestCode = BERRequestCode.CurrentFrame };
                agent.SendRequest(Request(MessageType.MdmRequestSample, request.RequestId, request.Serialize()));
                var buffer = new byte[256];
                var asked = new BERRequest();
                // The peer decodes the request as BER to check which code the agent sent.
                Assert.True(asked.Deserialize(buffer.Take(peer.Client.Receive(buffer)).ToArray()));
                Assert.Equal(BERRequestCode.CurrentFrame, asked.RequestCode);

                peer.Send(new BERResponse
                {
                    RequestId = asked.RequestId,
                    MessageType = BERMessageType.VideoFrame,
                    BiometricSample = new BERBiometricSample { Format = "ISO_IEC_19794_6_2005", Data = data },
                    Return = new BERReturn { ReturnValue = ReturnValueCode.Failure, FailureReason = FailureReasonCode.AlreadyStopped }
                }.Serialize());

                Assert.True(Wait.Until(() => received != null));
                Assert.Equal("sample-1", received.RequestId);
                Assert.Equal("ISO_IEC_19794_6_2005", received.BiometricSample.Format);
                Assert.Equal(data, received.BiometricSample.Data);
                Assert.Equal(ReturnValueCode.Failure, received.Return.ReturnValue);
                Assert.Equal(FailureReasonCode.AlreadyStopped, received.Return.FailureReason);

                // A reply that does not decode raises no response.
                received = null;
                agent.SendRequest(Request(MessageType.MdmRequestSample, "sample-2", new BERRequest { RequestId = "sample-2" }.Serialize()));
                peer.Client.Receive(buffer);
                // A five-byte reply whose length matches but whose content is not a BERResponse;
                // after 500 ms no event must have fired.
                peer.Send(new byte[] { 0x30, 0x03, 0x80, 0x01, (byte)'x' });
                Thread.Sleep(500);
                Assert.Null(received);
            }
        }

        [Fact]
        public void ALivePreviewReturnsWhenThePeerCloses()
        {
            using (var peer = new LoopbackPeer())
            {
                var agent = new VideoSocketAgent("127.0.0.1", peer.Port);
                var request = new BERRequest { RequestId = "live-1", RequestCode = BERRequestCode.NextFrame };
                // SendRequest runs on a background thread because it is expected to block until
                // the peer closes; as a background thread it cannot keep the process alive if it
                // hangs.
                var sent = new Thread(() => agent.SendRequest(Request(MessageType.MdmRequestLivePreview, request.RequestId, request.Serialize()))) { IsBackground = true };
                sent.Start();
                peer.Client.Receive(new byte[256]);
                // Closing the peer's send side must let SendRequest return within 5 s.
                peer.Client.Shutdown(SocketShutdown.Send);
                Assert.True(sent.Join(5000));
            }
        }

        [Fact]
        public void BERSocketReaderRefusesALengthPastTheSupportedSize()
        {
            var state = new SocketState();
            // 0x85 is the BER long length form with five length octets, more than the reader
            // accepts, so parsing throws instead of waiting for more data.
            Assert.Throws<FormatException>(() => Feed(new BERSocketReader(), state, new byte[] { 0x30, 0x85, 1, 0, 0, 0, 0 }));
        }

        [Fact]
        public void SendRequestWithNothingListeningThrowsAConnectionException()
        {
            var agent = new XmlSocketAgent("127.0.0.1", ClosedPort());
            var exception = Assert.Throws<SocketAgentException>(() => agent.SendRequest(Request(MessageType.DeviceSubscriptionRequest, "x", Xml(new DeviceCommandRequest { RequestId = "x" }))));
            Assert.Equal(AgentExceptionType.Connection, exception.Type);

            // With no port to try, every call reports the connection, not only the first.
            var noPorts = new DeviceManagerSocketAgent("127.0.0.1", new List<int>());
            for (int call = 0; call < 2; call++)
            {
                exception = Assert.Throws<SocketAgentException>(() => noPorts.SendRequest(Request(MessageType.ClientCommandRequest, "n", Xml(new ClientCommandRequest { RequestId = "n" }))));
                Assert.Equal(AgentExceptionType.Connection, exception.Type);
            }
        }

        [Fact]
        public void APortListConnectsToTheFirstPortThatListens()
        {
            using (var peer = new LoopbackPeer())
            {
                // The first port has no listener; the request must still arrive at the second.
                var agent = new DeviceManagerSocketAgent("127.0.0.1", new List<int> { ClosedPort(), peer.Port });
                agent.SendRequest(Request(MessageType.ClientCommandRequest, "p", Xml(new ClientCommandRequest { RequestId = "p" })));
                var buffer = new byte[4096];
                string received = Encoding.ASCII.GetString(buffer, 0, peer.Client.Receive(buffer));
                Assert.Contains("<RequestId>p</RequestId>", received);
            }
        }

        [Fact]
        public void ResponsesThatShareAClassAreTypedByTheirRequest()
        {
            // The dictionary is used through its type, so its entries are shared across tests, and
            // ids like stop-1 must stay distinct from those of other tests.
            CorrelationIDDictionary.Add("stop-1", MessageType.DeviceStopCaptureRequest);
            Assert.Equal(MessageType.DeviceStopCaptureResponse, MessageUtility.GetXmlMessageType(MessageSerializer.Serialize(new DeviceCommandResponse { RequestId = "stop-1" })));
            // Each request is answered once: a second reply with the same id has no request left.
            Assert.Equal(MessageType.Unknown, MessageUtility.GetXmlMessageType(MessageSerializer.Serialize(new DeviceCommandResponse { RequestId = "stop-1" })));
            // An unknown root element with no registered id also resolves to Unknown.
            Assert.Equal(MessageType.Unknown, MessageUtility.GetXmlMessageType("<Something><RequestId>1</RequestId></Something>"));
            // GetRootNode skips the XML declaration and reads the root name even from truncated
            // text.
            Assert.Equal("DeviceEventRequest", MessageUtility.GetRootNode("<?xml version=\"1.0\"?>\r\n<DeviceEventRequest><Req"));
        }

        internal static int ClosedPort()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves that
            // port with nothing listening, at least until something else binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
