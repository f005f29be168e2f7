/*
 * Reports one device event to the server by posting it to device-events.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;


namespace Tallatix.Kodo.Core.Services.Remote
{
    public class DeviceEventService : RestService
    {
        public DeviceEventService(string server) : base(server)
        {
        }

        public void SendDeviceEvent(DeviceEventType eventType)
        {
            // Any exception is logged and swallowed, and the posted reply is ignored, so the
            // caller never learns whether the event arrived.
            try
            {
                var resource = "device-events";
                var req = new DeviceEventRequest(eventType);
                PostBasic<DeviceEventRequest, DeviceEventListRecord>(resource, req);
            }
            catch (Exception e)
            {
                Log.Error(e, "TsmBackupDone exception:");
            }
        }
    }
}
