/*
 * Looks up event details by id or by name by passing each call straight to an EventDetails context
 * built from the connection string and user.
 */
using System;

using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    public class EventDetailManager
    {
        private readonly EventDetails eventDetailContext;

        public EventDetailManager(string connectionString, string domainUser)
        {
            eventDetailContext = new EventDetails(connectionString, domainUser);
        }

        public EventDetail GetById(int eventDetailId)
        {
            return eventDetailContext.SelectById(eventDetailId);
        }

        /// <summary>
        /// Get an EventDetail by name
        /// </summary>
        /// <param name="name">Name of the EventDetail</param>
        /// <returns>EventDetail Object</returns>
        public EventDetail GetByName(String name)
        {
            // The name goes to SelectByName as given.
            return eventDetailContext.SelectByName(name);
        }
    }
}
