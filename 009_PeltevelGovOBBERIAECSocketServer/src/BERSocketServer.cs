/*
 * Serves BER frame requests. ProcessMessage decodes each message into a BERRequest, passes its id
 * and the client socket to RememberRequester, and then calls RaiseRequest. Each subclass turns
 * that call into its own event: OnFrameRequest for live video and OnSampleRequest for captured
 * samples.
 */
namespace Peltevel.Gov.OBBERIA.EC.SocketServer
{
    using System.Net.Sockets;

    using Peltevel.Gov.OBBERIA.EC.Messages;
    using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
    using Peltevel.Gov.OBBERIA.EC.SocketServer.Delegates;
    using Peltevel.Gov.OBBERIA.EC.Utilities;

    /// <summary>
    /// Base for the servers of BER frame requests; bytes that do not decode are logged and
    /// dropped.
    /// </summary>
    public abstract class BERSocketServer : BaseSocketServer
    {
        protected BERSocketServer(int portNo)
            : base(portNo)
        {
            // Sets the base Reader to a BERSocketReader, the reader this server uses for its
            // incoming bytes.
            Reader = new BERSocketReader();
        }

        protected abstract void RaiseRequest(BERRequest request);

        /// <summary>
        /// RememberRequester is called before any handler sees the request, so the id and socket
        /// are passed over by the time RaiseRequest runs.
        /// </summary>
        protected override void ProcessMessage(byte[] messageBytes, Socket client)
        {
            BERRequest request = new BERRequest();
            if (!request.Deserialize(messageBytes))
            {
                TraceLogger.Log("BER request dropped: it does not decode", _TraceCategoryName, Common.ProcessMessage.ToString());
                return;
            }
            RememberRequester(request.RequestId, client);
            RaiseRequest(request);
        }
    }

    /// <summary>
    /// Server for live video frames.
    /// </summary>
    public class VideoSocketServer : BERSocketServer
    {
        public event BERRequestHandler OnFrameRequest;

        public VideoSocketServer(int portNo)
            : base(portNo)
        {
        }

        protected override void RaiseRequest(BERRequest request)
        {
            // With no subscriber, the decoded request is dropped without a log entry.
            if (OnFrameRequest != null)
            {
                OnFrameRequest(request);
            }
        }
    }

    /// <summary>
    /// Server for captured samples.
    /// </summary>
    public class SampleSocketServer : BERSocketServer
    {
        public event BERRequestHandler OnSampleRequest;

        public SampleSocketServer(int portNo)
            : base(portNo)
        {
        }

        protected override void RaiseRequest(BERRequest request)
        {
            // As with video, a sample request with no subscriber is dropped silently.
            if (OnSampleRequest != null)
            {
                OnSampleRequest(request);
            }
        }
    }
}
