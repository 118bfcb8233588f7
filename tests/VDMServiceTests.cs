/*
 * Tests the service's link to a device manager by playing the device manager. DeviceManagerPeer
 * listens on a fixed loopback port, decodes each framed XML event a client sends, queues it in
 * Received and, while Answering is true, sends back a response with the same RequestId.
 * VDMServiceTests points MOBILEEYES_CAMERA_FILE at a temporary file, then deletes and rewrites it
 * and expects removal and arrival events. The tests drive VDMManager in process, or start the
 * service under mono-service, and check the collected events, the status file and the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ALTELIO.MobileEyes.VendorDeviceManager;
using libMobileEyes.Net;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
using Xunit;

namespace MobileEyesVDM.Tests
{
    /// <summary>
    /// A Device Manager on a fixed loopback port that records each event and answers it while
    /// Answering is set.
    /// </summary>
    internal sealed class DeviceManagerPeer : IDisposable
    {
        private readonly TcpListener _Listener;
        /// <summary>
        /// Dispose closes every accepted socket from this list; it is locked because Accept adds to
        /// it on its own thread while Dispose reads it on the test thread.
        /// </summary>
        private readonly List<Socket> _Clients = new List<Socket>();
        /// <summary>
        /// Reader threads add to it while the test thread reads, hence a concurrent queue; it keeps
        /// arrival order, so Last() is the newest event.
        /// </summary>
        public readonly ConcurrentQueue<DeviceManagerEventRequest> Received = new ConcurrentQueue<DeviceManagerEventRequest>();
        /// <summary>
        /// Volatile so running reader threads see the test's change; clearing it keeps the peer
        /// reading but stops replies, without closing the connection.
        /// </summary>
        public volatile bool Answering = true;

        public DeviceManagerPeer(int port)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress lets a new peer bind the same fixed port soon after an earlier one
            // stopped, as the mono-service test does twice with 47001.
            _Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Start();
            // A background thread lets the constructor return at once and doesn't keep the test
            // process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Enumerating a ConcurrentQueue walks a snapshot, so this may run while readers are still
        /// adding.
        /// </summary>
        public int Count(Func<DeviceManagerEventRequest, bool> kind)
        {
            return Received.Count(kind);
        }

        private void Accept()
        {
            try
            {
                // Runs until AcceptSocket throws a SocketException, as when Dispose stops the
                // listener; the empty catch then ends the thread quietly.
                while (true)
                {
                    Socket client = _Listener.AcceptSocket();
                    lock (_Clients)
                    {
                        _Clients.Add(client);
                    }
                    // One thread per connection; the lambda captures the loop-local client, so
                    // each thread reads its own socket.
                    new Thread(() => Read(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Read(Socket client)
        {
            // Each connection gets its own reader and state, so bytes from two clients never mix.
            var reader = new XmlSocketReader();
            var state = new SocketState();
            try
            {
                int bytesRead;
                // Receive returns 0 once the sender closes its side, ending the loop; a close from
                // Dispose throws instead and lands in the catch.
                while ((bytesRead = client.Receive(state.ReadBuffer)) > 0)
                {
                    // The first call hands over the bytes just read; later calls pass 0 to take
                    // further messages from the same state, so several events in one read are each
                    // handled, and null ends the inner loop.
                    for (byte[] message = reader.ParseRequest(bytesRead, state); message != null; message = reader.ParseRequest(0, state))
                    {
                        var request = MessageSerializer.Deserialize<DeviceManagerEventRequest>(Encoding.ASCII.GetString(message));
                        Received.Enqueue(request);
                        if (Answering)
                        {
                            client.Send(Encoding.ASCII.GetBytes(MessageSerializer.Serialize(new DeviceManagerEventResponse { RequestId = request.RequestId })));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _Listener.Stop();
            lock (_Clients)
            {
                _Clients.ForEach(client => client.Close());
            }
        }
    }

    public class VDMServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own file name.
        /// </summary>
        private readonly string _CameraFile = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N"));

        public VDMServiceTests()
        {
            // The file exists before the variable is set, so any manager a test creates sees the
            // camera present.
            File.WriteAllText(_CameraFile, "plugged");
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", _CameraFile);
        }

        [Fact]
        public void HandshakeWithNothingListeningFails()
        {
            // No peer listens here, so the handshake is expected to return false rather than
            // throw.
            Assert.False(new VDMManager().HandshakeWithDeviceManager());
        }

        [Fact]
        public void APingWithNoAnswerRaisesLostDMConnection()
        {
            using (var deviceManager = new DeviceManagerPeer(47202))
            {
                var manager = new VDMManager();
                bool lost = false;
                manager.LostDMConnection += (sender, e) => lost = true;
                Assert.True(manager.HandshakeWithDeviceManager());
                manager.SendPingSignal();
                Assert.False(lost);

                // The peer still reads the next ping but stays silent, so lost can only follow
                // from a missing answer; it is checked with no wait, so SendPingSignal must raise
                // the event before returning.
                deviceManager.Answering = false;
                manager.SendPingSignal();
                Assert.True(lost);
            }
        }

        [Fact]
        public void TheCameraAndItsChangesReachTheDeviceManagerUntilShutdown()
        {
            using (var deviceManager = new DeviceManagerPeer(47201))
            {
                var manager = new VDMManager();
                var changes = new ConcurrentQueue<RME_DeviceChangeEvent>();
                manager.DeviceChangedHandler += changes.Enqueue;
                manager.StartDeviceObjects();
                Assert.True(Wait.Until(() => changes.Contains(RME_DeviceChangeEvent.DEVICE_INSERTED)));
                // The pause gives any early send time to arrive before the peer is checked as
                // empty.
                Thread.Sleep(300);
                // Before the handshake nothing is announced.
                Assert.Empty(deviceManager.Received);

                Assert.True(manager.HandshakeWithDeviceManager());
                // The poll is expected to send the arrival before returning, so Last() is read
                // without waiting.
                manager.IrisDevicePoll();
                Assert.Equal("10234", deviceManager.Received.Last().Arrival.SerialNumber);

                File.Delete(_CameraFile);
                // Waiting on counts rather than Last() keeps the check independent of what else
                // arrives in between.
                Assert.True(Wait.Until(() => deviceManager.Count(r => r.Removal != null) == 1));
                File.WriteAllText(_CameraFile, "plugged");
                Assert.True(Wait.Until(() => deviceManager.Count(r => r.Arrival != null) == 2));
                Assert.Equal(new[] { RME_DeviceChangeEvent.DEVICE_INSERTED, RME_DeviceChangeEvent.DEVICE_REMOVED, RME_DeviceChangeEvent.DEVICE_INSERTED }, changes.ToArray());

                manager.Shutdown();
                Assert.Equal("127.0.0.1:47101", deviceManager.Received.Last().Removal.DeviceURI);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 47101));
            }
        }

        /// <summary>
        /// The service under mono-service, with its own settings, as the README starts it.
        /// </summary>
        [Fact]
        public void TheServiceRunsUnderMonoServiceAndKeepsItsLinkToTheDeviceManager()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Under mono-service the status goes to logs beside mono-service.exe, in Mono's own folder.
            string status = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "logs", "MobileEyesVDMStatus");
            // The service makes that folder when it is missing.
            if (Directory.Exists(Path.GetDirectoryName(status)))
            {
                // Removing Mono's logs folder means later status reads see only this run's writes.
                Directory.Delete(Path.GetDirectoryName(status), true);
            }
            // mono-service writes the service's process id into the -l file; -d sets the service's
            // working folder.
            string lockFile = Path.Combine(Path.GetTempPath(), "vdm-" + Guid.NewGuid().ToString("N") + ".lock");
            Func<string> statusText = () => File.Exists(status) ? File.ReadAllText(status) : string.Empty;

            var start = new ProcessStartInfo("mono-service", string.Format("-l:{0} -d:{1} {2}", lockFile, bin, Path.Combine(bin, "ALTELIO.MobileEyes.VDMService.exe")));
            start.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono resolve file paths case-insensitively and accept
            // backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // mono-service exits once the service is launched, so the pid is read from the lock
            // file after it gains content.
            Process.Start(start).WaitForExit();
            Assert.True(Wait.Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0));
            int pid = int.Parse(File.ReadAllText(lockFile).Trim());
            try
            {
                Assert.True(Wait.Until(() => statusText().EndsWith("is Not Connected to Device Manager")));
                using (var deviceManager = new DeviceManagerPeer(47001))
                {
                    // The service tries again every 5 s, then announces the camera and pings.
                    Assert.True(Wait.Until(() => deviceManager.Count(r => r.Arrival != null) == 1, 15000));
                    Assert.Equal(1, deviceManager.Count(r => r.HandShake != null));
                    Assert.True(Wait.Until(() => statusText().EndsWith("is Started")));
                    Assert.True(Wait.Until(() => deviceManager.Count(r => r.Ping != null) > 0));
                    // Over 3 s the ping count must rise by 2 to 4, a range that allows for timing
                    // jitter.
                    int pings = deviceManager.Count(r => r.Ping != null);
                    Thread.Sleep(3000);
                    Assert.InRange(deviceManager.Count(r => r.Ping != null) - pings, 2, 4);
                }
                // Disposing the peer closes the service's connection, which should flip the status
                // back.
                Assert.True(Wait.Until(() => statusText().EndsWith("is Not Connected to Device Manager"), 15000));

                using (var deviceManager = new DeviceManagerPeer(47001))
                {
                    Assert.True(Wait.Until(() => deviceManager.Count(r => r.Arrival != null) == 1, 15000));
                    Assert.True(Wait.Until(() => statusText().EndsWith("is Started")));
                    // kill sends SIGTERM, so the service can stop in order, write Stopped and send
                    // its removal while this peer still listens.
                    Process.Start("kill", pid.ToString()).WaitForExit();
                    // On Linux, /proc/<pid> exists only while that process lives.
                    Assert.True(Wait.Until(() => !Directory.Exists("/proc/" + pid), 30000));
                    Assert.Equal("L-1 MobileEyes VDM Service is Stopped", statusText());
                    Assert.Equal("127.0.0.1:47101", deviceManager.Received.Last().Removal.DeviceURI);
                }
                // The log sits under the test output folder, unlike the status file in Mono's
                // folder.
                Assert.Contains("statusChanged: Started", File.ReadAllText(Path.Combine(bin, "logs", "MobileEyesVDM.log")));
            }
            finally
            {
                // A failed assertion can leave the service running, so it is killed here.
                if (Directory.Exists("/proc/" + pid))
                {
                    Process.GetProcessById(pid).Kill();
                }
            }
        }

        public void Dispose()
        {
            // Removes the camera file and clears the variable so the next test starts fresh.
            File.Delete(_CameraFile);
            Environment.SetEnvironmentVariable("MOBILEEYES_CAMERA_FILE", null);
        }
    }
}
