using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The EventComment Manager Class.
    /// This is the class for business logic related to EventComments.
    /// </summary>
    public class EventCommentManager
    {
        /// <summary>
        /// Read-only lookups by id or name, with no cache and no base manager.
        /// </summary>
        readonly EventComments eventCommentContext;

        public EventCommentManager(string connectionString, string domainUser)
        {
            eventCommentContext = new EventComments(connectionString, domainUser);
        }

        public EventComment GetById(int eventCommentId)
        {
            return eventCommentContext.SelectById(eventCommentId);
        }

        public EventComment GetByName(string name)
        {
            return eventCommentContext.SelectByName(name);
        }
    }
}
