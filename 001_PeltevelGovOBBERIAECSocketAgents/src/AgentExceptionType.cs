/*
 * Lists four socket-agent operations: connection, send, receive and disconnection.
 */
namespace Peltevel.Gov.OBBERIA.EC.SocketAgents
{
    public enum AgentExceptionType
    {
        Connection
        , Send
        , Receive
        , Disconnection
    }
}
