/*
 * Manages time-interval configurations over the TimeIntervalConfigurations context: lookup by id,
 * name or message view, listing, counting, saving, deleting and restoring. It does not derive from
 * BaseManager, so nothing here is cached and writes clear no cache. The unpaged and paged lists
 * are copied with ToList before they are returned.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
	public class TimeIntervalConfigManager
	{
		private readonly TimeIntervalConfigurations timeIntervalConfigContext;

		public TimeIntervalConfigManager(string connectionString, string domainUser)
		{
			this.timeIntervalConfigContext = new TimeIntervalConfigurations(connectionString, domainUser);
		}

		[System.Obsolete("Use GetById")]
		public TimeIntervalConfig GetByKey(int timeIntervalConfigId)
		{
            return GetById(timeIntervalConfigId);
		}

        public TimeIntervalConfig GetById(int timeIntervalConfigId)
        {
            return timeIntervalConfigContext.SelectById(timeIntervalConfigId);
        }

		public TimeIntervalConfig GetByName(string name)
		{
			return timeIntervalConfigContext.SelectByName(name);
		}

		public IEnumerable<TimeIntervalConfig> GetAll()
		{
			return timeIntervalConfigContext.SelectAll(true).ToList();
		}

		public IEnumerable<TimeIntervalConfig> GetAllActive()
		{
			// Passes false where GetAll passes true; the same flag separates CountAll from
			// CountAllActive.
			return timeIntervalConfigContext.SelectAll(false).ToList();
		}

		public IList<TimeIntervalConfig> GetAll(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return timeIntervalConfigContext.SelectAll(true, numberOfItems, page, s, orderBy).ToList();
		}

		public IList<TimeIntervalConfig> GetAllActive(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return timeIntervalConfigContext.SelectAll(false, numberOfItems, page, s, orderBy).ToList();
		}

		public int CountAll(string s = "")
		{
			return timeIntervalConfigContext.CountAll(true, s);
		}

		public int CountAllActive(string s = "")
		{
			return timeIntervalConfigContext.CountAll(false, s);
		}

		public TimeIntervalConfig GetByMessageView(int logViewId)
		{
			// Only the active configuration linked to the message view is asked for, since false
			// is passed as the flag.
			return timeIntervalConfigContext.SelectByMessageView(logViewId, false);
		}

        public TimeIntervalConfig Save(TimeIntervalConfig timeIntervalConfig)
		{
            // There is no null check, so a null argument throws NullReferenceException; an id
            // selects update, otherwise insert.
            if (timeIntervalConfig.TimeIntervalConfigId.HasValue)
            {
                return timeIntervalConfigContext.Update(timeIntervalConfig);
            }
            return timeIntervalConfigContext.Insert(timeIntervalConfig);
		}

        public TimeIntervalConfig Restore(int key)
		{
            var timeIntervalConfig = GetById(key);

            // Unlike the other managers, a missing id returns null instead of throwing.
            if (timeIntervalConfig != null)
            {
                timeIntervalConfig.IsDeleted = false;
                return Save(timeIntervalConfig);
            }

            return null;
		}

        public void Delete(TimeIntervalConfig timeIntervalConfig)
		{
            timeIntervalConfigContext.Delete(timeIntervalConfig);
		}

		public bool IsNameAvailable(string timeIntervalConfigName)
		{
			// Looks up the exact name given; any row found, deleted or not as the context decides,
			// makes the name unavailable.
			if (timeIntervalConfigContext.SelectByName(timeIntervalConfigName) != null)
			{
				return false;
			}
			return true;
		}
	}
}
