using VALRITO.Libraries.Api.Extentions;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;


namespace CYNOVIK.Libraries.Core
{
	/// <summary>
	/// Manages the fetch and save of Filters
	/// </summary>
	public class FilterManager
	{

		#region Constructor

		public FilterManager(string connectionString, string domainUser)
		{
			this.connectionString = connectionString;
			this.domainUser = domainUser;
		}

		#endregion


		#region Properties

		private readonly string connectionString;
		private readonly string domainUser;
		
		#endregion


		#region Accessors

		/// <summary>
		/// Gets all.
		/// </summary>
		/// <param name="logview">The logview.</param>
		/// <returns>List of filter groups</returns>
		public IList<FilterGroup> GetAll(MessageView logview)
		{
			// Views without an id share the unsuffixed key, so all of them read the same cached
			// groups; a view with id 7 uses the key ending in "7".
			string cacheKey = "cnfg_FilterGroups_SelectAllByMessageView";
			if (logview.MessageViewId != null)
				cacheKey += logview.MessageViewId.Value.ToString();

			Cache cacheManager = new Cache();

			IList<FilterGroup> filterGroups = (IList<FilterGroup>)cacheManager.Get(cacheKey);

			// A null result is not cached, so a view with no groups queries the database on every
			// call.
			if (filterGroups == null)
			{
				filterGroups = new DAL.Config.FilterGroups(connectionString, domainUser).SelectByLogView(logview.MessageViewId.GetValueOrDefault());

				// Entries live 15 seconds, so other callers can see filters up to 15 seconds old
				// after a Save, which does not clear this key.
				if (filterGroups != null)
					cacheManager.Add(cacheKey, filterGroups, CachePriority.Default, 15);
			}

			return filterGroups;
		}

		/// <summary>
		/// Saves the specified filter groups.
		/// </summary>
		/// <param name="filterGroups">The filter groups.</param>
		/// <param name="view">The view.</param>
		public void Save(IList<FilterGroup> filterGroups, MessageView view)
		{
			// Existing groups are deleted before inserting, so passing null or an empty list
			// leaves the view without filters; MessageViewId must have a value or this throws.
			var filterGroupRepository = new DAL.Config.FilterGroups(connectionString, domainUser);

			// Delete all existing filters first
			filterGroupRepository.DeleteFilterGroupsFromView(view.MessageViewId.Value);

			// Insert new filters
			if (filterGroups != null)
			{
				foreach (FilterGroup filterGroup in filterGroups)
				{
					filterGroupRepository.Insert(filterGroup);
				}
			}
		}

		#endregion

		
	}
}
