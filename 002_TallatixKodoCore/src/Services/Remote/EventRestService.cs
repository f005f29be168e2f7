/*
 * Reads the server's entity event feed one page at a time.
 */
using Newtonsoft.Json;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Dto;
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class EventRestService : RestService
    {
        public EventRestService(string server) : base(server)
        {
        }

        /// <summary>
        /// from and pageSize become the from and size query parameters on events, and whatever
        /// GetPlain returns is passed back without checks.
        /// </summary>
        public List<EntityEventListRecord> GetEventsList(long from, uint pageSize)
        {
            var url = new UrlBuilder("events");
            url.AddParam(QueryStringKey.from, from.ToString());
            url.AddParam(QueryStringKey.size, pageSize.ToString());

            return GetPlain<List<EntityEventListRecord>>(url.Build());
        }

        /// <summary>
        /// Walks the list and serializes each PROTECTEDOBJECT or SHARE record to JSON. Records of
        /// other types are skipped, and a null list does nothing.
        /// </summary>
        private void DebugListEvents(List<EntityEventListRecord> eventList)
        {
            if (eventList != null)
            {
                foreach (var entityEventListRecord in eventList)
                {
                    if (entityEventListRecord.EntityType == Enums.EntityType.PROTECTEDOBJECT)
                    {
                        var entity = entityEventListRecord.Entity;
                        var json = JsonConvert.SerializeObject(entityEventListRecord);
                    }
                    else if (entityEventListRecord.EntityType == Enums.EntityType.SHARE)
                    {
                        var entity = entityEventListRecord.Entity;
                        var json = JsonConvert.SerializeObject(entityEventListRecord);
                    }
                }
            }
        }
    }
}
