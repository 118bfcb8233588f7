using System;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.Sockets.Common.Readers;
using Peltevel.Gov.OBBERIA.EC.Utilities;

namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// This class implements the Socket Client which listens to the various events & responses
    /// sent by the VDM Socket Server. 
    /// </summary>
    public class VideoSocketAgent : BaseSocketAgent
    {
        #region Delegate & Event Handlers
        /// <summary>
        /// This delegate is used for sending video frame response.
        /// </summary>
        /// <param name="response">
        /// The video frame response message.
        /// </param>
        public delegate void VideoFrameResponseHandler(BERResponse response);
        /// <summary>
        /// VideoFrameResponse Event is fired when a response of type BERResponse is
        /// received from the VDM Socket Server.
        /// </summary>
        public event VideoFrameResponseHandler OnVideoFrameResponse;
        #endregion

        /// <summary>
        /// This constructor is used to supply server name of the connection port numbers
        /// </summary>
        /// <param name="serverName">
        /// Name of the Server  to which client needs to connect to
        /// </param>
        /// <param name="portNo">
        /// Port Numbers to be used to connect to the server
        /// </param>
        public VideoSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
            // We need to use the BER reader for this connection
            this.Reader = new BERSocketReader();
        }


        /// <summary>
        /// This function is used to decode an incoming message from the Socket Server and 
        /// the raise an event based on the decoded message
        /// </summary>
        /// <param name="messageBytes">
        /// Message sent by the Socket Server.
        /// </param>
        protected override void ProcessMessage(byte[] messageBytes)
        {
            try
            {
                BERResponse response = new BERResponse();
                // A message that fails to decode is dropped quietly. It is neither correlated nor
                // logged.
                if (!response.Deserialize(messageBytes)) return;

                CorrelationIDDictionary.Correlate(response.RequestId);
                if (this.OnVideoFrameResponse != null)
                {
                    // The event's current invocation list is captured in a new delegate, so
                    // handlers added or removed after this point do not affect this frame.
                    var d = new VideoFrameResponseHandler(OnVideoFrameResponse);
                    // Handlers run without being awaited, so the receive path is not held up by
                    // frame handling. Exceptions thrown inside them are not caught by the catch
                    // below, and frames may be handled out of order.
                    AsyncHelper.FireAndForget(d, new object[] { response });
                }
            }
            catch (Exception exp)
            {
                TraceLogger.Log(
                   string.Format("Error while processing Sample message Exception:{0}, {1} in VideoSocketAgent.ProcessMessage()",
                                  exp.Message, exp.StackTrace), _TraceCategoryName, Common.Error.ToString());
            }
        }
    }
}
