using System;
using System.Diagnostics.CodeAnalysis;

namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Encapsulates the exception details that are raised by the SocketAgents
    /// </summary>
    public class SocketAgentException : Exception
    {
        #region Public Properties
        /// <summary>
        /// Gets the reason why the SocketAgent exception was thrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes")]
        public string Reason { get; private set; }

        /// <summary>
        /// Gets the type of SocketAgentException that was thrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public AgentExceptionType Type { get; private set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor to create a SocketAgentException based on the specified parameters.
        /// </summary>
        /// <param name="serverName">
        /// Name of the Server where the exception has occured.
        /// </param>
        /// <param name="portNo">
        /// Port Number Server where the exception has occured.
        /// </param>
        /// <param name="exceptionType">
        /// Type of Exception as defined in the AgentExceptionType Enumeration.
        /// </param>
        public SocketAgentException(string serverName, int portNo, AgentExceptionType exceptionType)
        {
            // Type is always set, even for values outside the known cases, so callers can branch
            // on it whatever Reason says.
            this.Type = exceptionType;
            // Source names the agent callback in which each kind of failure is expected to happen.
            // Server and port go into Reason only, and the base Message is left at its default.
            switch (exceptionType)
            {
                case AgentExceptionType.Connection:
                    this.Source = "BaseSocketAgent.ConnectCallback";
                    this.Reason = string.Format(
                        "Unable to connect to the Socket Server at {0}:{1}. The Socket Server may not be listening.",
                        serverName, portNo);
                    break;
                case AgentExceptionType.Disconnection:
                    this.Source = "BaseSocketAgent.DisconnectCallback";
                    this.Reason = string.Format(
                        "Unable to disconnect from the Socket Server at {0}:{1}. The Socket Server may not be listening.",
                        serverName, portNo);
                    break;
                case AgentExceptionType.Send:
                    this.Source = "BaseSocketAgent.SendCallback";
                    this.Reason = string.Format(
                        "Unable to send data to the Socket Server at {0}:{1}. The Socket Server may not be listening.",
                        serverName, portNo);
                    break;
                case AgentExceptionType.Receive:
                    this.Source = "BaseSocketAgent.ReceiveCallback";
                    this.Reason = string.Format(
                        "Unable to receive data from the Socket Server at {0}:{1}. The Socket Server may not be listening.",
                        serverName, portNo);
                    break;
                // Any other enum value gets "Unknown" for both Source and Reason, and serverName
                // and portNo are not used.
                default:
                    this.Source = "Unknown";
                    this.Reason = "Unknown";
                    break;
            }
        }
        #endregion
    }

 
}
