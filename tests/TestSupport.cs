using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The camera stand-in is one native library per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileEyesVDM.Tests
{
    /// <summary>
    /// A peer on a loopback port that the test drives by hand.
    /// </summary>
    internal sealed class LoopbackPeer : IDisposable
    {
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
        private Socket _Client;

        public LoopbackPeer()
        {
            _Listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; }
        }

        public Socket Client
        {
            get { return _Client ?? (_Client = _Listener.AcceptSocket()); }
        }

        public void Send(byte[] bytes)
        {
            Client.Send(bytes);
        }

        public void Dispose()
        {
            if (_Client != null)
            {
                _Client.Close();
            }
            _Listener.Stop();
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Waits up to the timeout for a condition that another thread makes true.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
