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
    public class SampleSocketAgent : BaseSocketAgent
    {
        #region Delegate & Event Handlers
        /// <summary>
        /// This delegate is used for sending sample response.
        /// </summary>
        /// <param name="response">
        /// The sample response message.
        /// </param>
        public delegate void SampleResponseHandler(BERResponse response);
        /// <summary>
        /// SampleResponse Event is fired when a response of type BERResponse is
        /// received from the VDM Socket Server.
        /// </summary>
        public event SampleResponseHandler OnSampleResponse;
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
        public SampleSocketAgent(string serverName, int portNo)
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
            // Any deserialization or handler failure is caught and logged, so one bad BER message
            // does not stop later ones. No event is raised for it, nor for a message that does not
            // decode.
            try
            {
                BERResponse response = new BERResponse();
                // As in the video agent, a message that does not decode is dropped before
                // correlation and the event.
                if (!response.Deserialize(messageBytes)) return;
                // Correlation happens before the subscriber check, so a response is correlated
                // even when nobody is listening.
                CorrelationIDDictionary.Correlate(response.RequestId);
                if (this.OnSampleResponse != null)
                {
                    // The handler runs synchronously on the thread calling ProcessMessage, so a
                    // slow handler delays processing of later messages.
                    OnSampleResponse(response);

                    // The success log is written only when a handler was raised.
                    TraceLogger.Log(string.Format(
                        "SampleSocketAgent.ProcessMessage() successfully processed message with RequestId:{0}",
                        response.RequestId), _TraceCategoryName, Common.Information.ToString());
                }
            }
            catch (Exception exp)
            {
                TraceLogger.Log(
                   string.Format("Error while processing Sample message Exception:{0}, {1} in SampleSocketAgent.ProcessMessage()",
                                  exp.Message, exp.StackTrace), _TraceCategoryName, Common.Error.ToString());
            }
        }
    }
}
