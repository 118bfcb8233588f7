/*
 * Declares callback signatures that each take one deserialized message object; XmlSocketAgent uses
 * the first two for its response and event-request events.
 */
using Peltevel.Gov.OBBERIA.EC.Messages;

namespace Peltevel.Gov.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void DeviceCommandResponseHandler(DeviceCommandResponse deviceCommandResponse);
    public delegate void DeviceEventRequestHandler(DeviceEventRequest deviceEventRequest);
    public delegate void DeviceManagerEventRequestHandler(DeviceManagerEventRequest deviceManagerEventRequest);
    public delegate void DeviceManagerEventResponseHandler(DeviceManagerEventResponse deviceManagerEventResponse);
}
