/*
 * Manages time intervals identified by a quantity and a unit, over the TimeIntervals context. It
 * offers lookup, listing, listing by configuration, counting, saving, deleting and restoring. It
 * does not derive from BaseManager and uses no cache. Every list is copied with ToList before it
 * is returned.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
	public class TimeIntervalManager
	{
		private readonly TimeIntervals timeIntervalContext;

		public TimeIntervalManager(string connectionString, string domainUser)
		{
			this.timeIntervalContext = new TimeIntervals(connectionString, domainUser);
		}

		[System.Obsolete("Use GetById")]
		public TimeInterval GetByKey(int timeIntervalId)
		{
            return GetById(timeIntervalId);
		}

        public TimeInterval GetById(int timeIntervalId)
        {
            return timeIntervalContext.SelectById(timeIntervalId);
        }

        public TimeInterval GetByQuantityUnit(int quantity, int unit)
        {
            // An interval is found by its quantity and unit pair, not by name.
            return timeIntervalContext.SelectByQuantityUnit(quantity, unit);
        }

		public IEnumerable<TimeInterval> GetAll()
		{
			return timeIntervalContext.SelectAll(true).ToList();
		}

		public IEnumerable<TimeInterval> GetAllActive()
		{
			return timeIntervalContext.SelectAll(false).ToList();
		}

		public IList<TimeInterval> GetAll(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return timeIntervalContext.SelectAll(true, numberOfItems, page, s, orderBy).ToList();
		}

		public IList<TimeInterval> GetAllActive(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return timeIntervalContext.SelectAll(false, numberOfItems, page, s, orderBy).ToList();
		}

		public int CountAll(string s = "")
		{
			return timeIntervalContext.CountAll(true, s);
		}

		public int CountAllActive(string s = "")
		{
			return timeIntervalContext.CountAll(false, s);
		}

		public IEnumerable<TimeInterval> GetAllByTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
		{
			// Passes true to include inactive intervals; the Active variant below passes false.
			return timeIntervalContext.SelectByTimeIntervalConfig(timeIntervalConfig, true).ToList();
		}

		public IEnumerable<TimeInterval> GetAllActiveByTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
		{
			return timeIntervalContext.SelectByTimeIntervalConfig(timeIntervalConfig, false).ToList();
		}

		public TimeInterval Save(TimeInterval timeInterval)
		{
            // There is no null check; an interval with an id is updated, one without is inserted.
            if (timeInterval.TimeIntervalId.HasValue)
            {
                return timeIntervalContext.Update(timeInterval);
            }
            return timeIntervalContext.Insert(timeInterval);
		}

        public TimeInterval Restore(int key)
		{
            // A missing id makes the next line throw NullReferenceException.
            var timeInterval = GetById(key);
            timeInterval.IsDeleted = false;
            return Save(timeInterval);
        }

        public void Delete(TimeInterval timeInterval)
		{
            timeIntervalContext.Delete(timeInterval);
		}

		public bool IsAvailable(int quantity, int unit)
		{
            // A pair is available only when no interval with that quantity and unit exists.
            if (timeIntervalContext.SelectByQuantityUnit(quantity, unit) != null)
			{
				return false;
			}
			return true;
		}
	}
}
