/*
 * Manages user notifications over the UserNotifications context: counting and paged listing, with
 * an inactive flag and an optional time range, lookup by id, active notifications for a set of
 * roles, save and delete. Writes take a correlation id from the caller. Although it derives from
 * BaseManager, no method here reads or clears the cache.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.Base.Time;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
	public class UserNotificationManager : BaseManager
	{
		private readonly UserNotifications userNotificationsContext;

		public UserNotificationManager(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
            userNotificationsContext = new UserNotifications(connectionString, currentUser);
		}

		public virtual Int32 CountAll(bool includeInactive, string filter, DateTimeRange dateTimeRange = null)
		{
			// A null dateTimeRange is passed on as null; the context decides what that means.
			return userNotificationsContext.CountAll(includeInactive, filter, dateTimeRange);
		}

		public List<UserNotification> GetAll(bool includeInactive, int numberOfItems, int page, string filter = "", DateTimeRange dateTimeRange = null, string orderBy = "")
		{
			return userNotificationsContext.SelectAll(includeInactive, numberOfItems, page, filter, dateTimeRange, orderBy);
		}

		public UserNotification GetById(int userId)
		{
			return userNotificationsContext.SelectById(userId);
		}

		public List<UserNotification> GetActiveByRoles(List<int> roles)
		{
			// Returns only active notifications for the given role ids; the list goes to the
			// context unchanged.
			return userNotificationsContext.SelectActiveByRoles(roles);
		}
        
        public UserNotification Save(UserNotification userNotification, Guid correlationId)
		{
            if (userNotification == null)
			{
                throw new ArgumentNullException("user");
			}
            UserNotification savedNotification;
            // A notification with an id is updated and one without is inserted, both under the
            // caller's correlation id; no cache is cleared.
            if (userNotification.UserNotificationId.HasValue)
			{
                savedNotification = userNotificationsContext.Update(userNotification, correlationId);
			}
			else
			{
                savedNotification = userNotificationsContext.Insert(userNotification, correlationId);
			}
            return savedNotification;
		}

        public void Delete(UserNotification user, Guid correlationId)
        {
           // Passes the caller's correlation id through with the delete.
           userNotificationsContext.Delete(user, correlationId);
        }
	}
}
