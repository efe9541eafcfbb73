using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Extensions;
using System.Data.SqlClient;
using System.Collections;
using System.Transactions;
using LazyCache;
using CYNOVIK.Libraries.DAL;

namespace CYNOVIK.Libraries.Core
{
	/// <summary>
	/// Manager for message type records. CreateIfNotExists fills in missing types, using retention
	/// defaults read from system parameters.
	/// </summary>
	public class MessageTypeManager : BaseManager
	{
		readonly CYNOVIK.Libraries.DAL.Config.MessageTypes messageTypeContext;
		readonly SystemParameterManager systemParameterManager;

		public MessageTypeManager(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
			this.messageTypeContext = new CYNOVIK.Libraries.DAL.Config.MessageTypes(connectionString, currentUser);
			this.systemParameterManager = new SystemParameterManager(connectionString, currentUser);
		}

		/// <summary>
		/// Get all message types in the database, including deleted message types
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAll()
		{
			return messageTypeContext.SelectAll(true);
		}
		/// <summary>
		/// Get all message types in the database, including deleted message types (limited the result set to numberOfItems, displaying the current page
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return messageTypeContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
		}

		/// <summary>
		/// Get all active message types in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllActive()
		{
			return messageTypeContext.SelectAll(false);
		}
		/// <summary>
		/// Get all active message types in the database (limited the result set to numberOfItems, displaying the current page)
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return messageTypeContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
		}

		/// <summary>
		/// Get counts of message types (all message types of all kinds)
		/// </summary>
		public int CountAll(string filter = "")
		{
			return messageTypeContext.CountAll(true, filter);
		}
		public int CountAllActive(string filter = "")
		{
			return messageTypeContext.CountAll(false, filter);
		}

		/// <summary>
		/// Get all message types in the database, including deleted message types
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllByMessageViewId(int messageViewId)
		{
			return messageTypeContext.SelectByMessageViewId(messageViewId, true);
		}

		/// <summary>
		/// Get all active message types in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllActiveByMessageViewId(int messageViewId)
		{
			return messageTypeContext.SelectByMessageViewId(messageViewId, false);
		}

		/// <summary>
		/// Get all message types in the database, including deleted message types
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllByServiceId(int serviceId)
		{
			return messageTypeContext.SelectByServiceId(serviceId, true);
		}

		/// <summary>
		/// Get all active message types in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.MessageType> GetAllActiveByServiceId(int serviceId)
		{
			return messageTypeContext.SelectByServiceId(serviceId, false);
		}

		[Obsolete("Use GetById")]
		public CYNOVIK.Libraries.Model.Config.MessageType GetByKey(int messageTypeId)
		{
			return GetById(messageTypeId);
		}

		public CYNOVIK.Libraries.Model.Config.MessageType GetById(int messageTypeId)
		{
			return messageTypeContext.SelectById(messageTypeId);
		}

		/// <summary>
		/// Fetches the message type by name, if nonexistant, then creates it; returns the message type
		/// </summary>
		/// <param name="messageTypeName"></param>
		/// <returns></returns>
		public CYNOVIK.Libraries.Model.Config.MessageType CreateIfNotExists(string messageTypeName)
		{
			// The correlation id is generated on every call, but it is only used when the cache
			// misses and a new row is inserted.
			var correlationId = (Guid)SequentialGuid.NewSequentialGuid();
			// The key depends only on the name, so each message type name is resolved at most once
			// per five minutes. A later delete or rename is not seen until the entry expires.
			var cacheKey = $"{nameof(MessageTypeManager)}_{nameof(CreateIfNotExists)}_{messageTypeName}";
			return _cache.GetOrAdd(cacheKey, () =>
			{
				return CreateIfNotExistsInternal(messageTypeName, correlationId);
			}, DateTimeOffset.Now.AddMinutes(5.0));
		}

		/// <summary>
		/// Fetches the message type by name or null
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public CYNOVIK.Libraries.Model.Config.MessageType GetByName(string name)
		{
			return messageTypeContext.SelectByName(name);
		}

		/// <summary>
		/// Returns the existing type if found. Otherwise it inserts one with retention days taken
		/// from the defaults, and data retention never exceeds event retention.
		/// </summary>
		internal CYNOVIK.Libraries.Model.Config.MessageType CreateIfNotExistsInternal(string messageTypeName, Guid correlationId)
		{
			var messageType = this.GetByName(messageTypeName);
			if (messageType != null)
			{
				return messageType;
			}

			int? daysToKeepEvents = GetDefaultDaysKeepOrSystemParameterValue(systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageEventsDefault));
			int? daysToKeepData = GetDefaultDaysKeepOrSystemParameterValue(systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageDataDefault));

			// A null event retention is passed to the insert unchanged, so data retention is set
			// to null as well.
			if (daysToKeepEvents == null && daysToKeepData != null)
			{
				// Must delete data sooner than or equal to deleting events
				daysToKeepData = null;
			}
			// Data retention is clamped to event retention. For example, events 28 and data 40
			// gives data 28. A null data value also takes the events value.
			if (daysToKeepData == null || daysToKeepData > daysToKeepEvents)
			{
				daysToKeepData = daysToKeepEvents;
			}
			// This is always true here, because an existing type has already been returned above.
			if (messageType == null)
			{
				messageType = messageTypeContext.Insert(new Model.Config.MessageType
				{
					Name = messageTypeName,
					DaysToKeepEvents = daysToKeepEvents,
					DaysToKeepBodies = daysToKeepData,
					DaysToKeepContext = daysToKeepData
				}, correlationId);
			}
			return messageType;
		}

		/// <summary>
		/// A missing parameter gives 28. A parameter with a null value gives null. A non-numeric or
		/// negative value also falls back to 28, because daysToKeep keeps its initial value. For
		/// example, "-5" or "abc" gives 28 and "10" gives 10.
		/// </summary>
		private static int? GetDefaultDaysKeepOrSystemParameterValue(SystemParameter systemParameter)
		{
			var daysToKeep = (int?)28;
			if (systemParameter == null)
			{
				daysToKeep = 28;
			}
			else if (systemParameter.Value == null)
			{
				daysToKeep = null;
			}
			else
			{
				if (int.TryParse(systemParameter.Value, out var value))
				{
					if (value >= 0)
					{
						daysToKeep = value;
					}
				}
			}

			return daysToKeep;
		}

		public virtual void Delete(CYNOVIK.Libraries.Model.Config.MessageType messageType, Guid correlationId)
		{
			messageTypeContext.Delete(messageType, correlationId);
		}

		public virtual CYNOVIK.Libraries.Model.Config.MessageType Save(CYNOVIK.Libraries.Model.Config.MessageType messageType, Guid correlationId)
		{
			// A null MessageTypeId inserts a new row; any other value updates the row.
			messageType = messageType.CompressNewCustomValuesFileBase64();
			if (messageType.MessageTypeId != null)
			{
				return messageTypeContext.Update(messageType, correlationId);
			}
			else
			{
				return messageTypeContext.Insert(messageType, correlationId);
			}
		}

		public void Restore(CYNOVIK.Libraries.Model.Config.MessageType integration, Guid correlationId)
		{
			messageTypeContext.Restore(integration, correlationId);
		}

		public bool IsNameAvailable(string messageTypeName)
		{
			var messageType = messageTypeContext.SelectByName(messageTypeName);
			if (messageType == null)
			{
				return true;
			}
			return false;
		}
	}
}
