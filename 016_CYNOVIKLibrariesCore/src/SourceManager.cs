using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Reads and writes monitored message sources; Save, Delete and Restore pass the optional
    /// correlation id through to the data layer.
    /// </summary>
    public class SourceManager
    {
        private readonly Sources sourceContext;

        public SourceManager(String connectionString, string domainUser)
        {
            sourceContext = new Sources(connectionString, domainUser);
        }

        /// <summary>
        /// Method to obtain all Sources from DB
        /// </summary>
        /// <returns>List of Source</returns>
        public List<Source> GetAll()
        {
            // The flag true includes deleted sources; the Active variants pass false.
            return sourceContext.SelectAll(true);
        }

        /// <summary>
        /// Method to obtain all Active Sources from DB
        /// </summary>
        /// <returns>List of Source</returns>
        public List<Source> GetAllActive()
        {
            return sourceContext.SelectAll(false);
        }

        /// <summary>
        /// Method to obtain a page of Sources from DB
        /// </summary>
        /// <returns>List of Source</returns>
        public List<Source> GetAll(int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, String orderBy = null)
        {
            return sourceContext.SelectAll(true, numberOfItems, page, filter, agentType, basicModel, orderBy);
        }

        /// <summary>
        /// Method to obtain a page of Active Sources from DB
        /// </summary>
        /// <returns>List of Source</returns>
        public List<Source> GetAllActive(int numberOfItems, int page, string filter = "", string agentType = "", bool basicModel = false, String orderBy = null)
        {
            return sourceContext.SelectAll(false, numberOfItems, page, filter, agentType, basicModel, orderBy);
        }

        /// <summary>
        /// Method to obtain the total number of Sources from DB for global or by specific SourceType
        /// </summary>
        /// <returns>int</returns>
        public int CountAll(String filter = "", string agentType = "")
        {
            return sourceContext.CountAll(true, filter, agentType);
        }

        /// <summary>
        /// Method to obtain the total number of Active Sources from DB for global or by specific SourceType
        /// </summary>
        /// <returns>int</returns>
        public int CountAllActive(String filter = "", string agentType = "")
        {
            return sourceContext.CountAll(false, filter, agentType);
        }

        /// <summary>
        /// Method to obtatin a Source from database by sourceId
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns>Source</returns>
        public Source GetById(int sourceId, bool basicModel = false)
        {
            return sourceContext.SelectById(sourceId, basicModel);
        }

        /// <summary>
        /// Marked as an error, so any call to it fails to compile.
        /// </summary>
        [Obsolete("Use GetById(sourceId, basicModel) instead", true)]
        public Source GetByKey(int key, bool basicModel = false)
        {
            return sourceContext.SelectById(key, basicModel);
        }

        public Source GetByName(String name)
        {
            return sourceContext.SelectByName(name);
        }

        public List<Source> GetByMonitorViewId(int monitorViewId)
        {
            return sourceContext.SelectByMessageViewId(monitorViewId).ToList();
        }

        /// <summary>
        /// Method to get a list of Sources from DB by MessageViewId
        /// </summary>
        /// <param name="messageViewId"></param>
        [Obsolete("Use GetByMonitorViewId(monitorViewId) instead", true)]
        public IList<Source> GetByMessageViewId(int messageViewId)
        {
            return sourceContext.SelectByMessageViewId(messageViewId);
        }

        public IList<Source> GetAllByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return sourceContext.SelectAllByMessageViewId(messageViewId, numberOfItems, page, filter, orderBy);
        }

        public int CountAllByMessageViewId(int messageViewId, string filter = "")
        {
            return sourceContext.CountAllByMessageViewId(messageViewId, filter);
        }

        /// <summary>
        /// Save the Source (insert if is new, update if the source exist in the DB)
        /// </summary>
        /// <param name="source"></param>
        public virtual Source Save(Source source, Guid? correlationId = null)
        {
            // Any non-null id, including zero, is treated as an existing source and updated.
            if (source.SourceId != null)
            {
                return sourceContext.Update(source, correlationId);
            }
            else
            {
                return sourceContext.Insert(source, correlationId);
            }
        }        

        public virtual void Delete(Source source, Guid? correlationId = null)
        {
            // Throws InvalidOperationException when SourceId is null, as unsaved sources cannot be
            // deleted.
            sourceContext.Delete((int)source.SourceId, correlationId);
        }

        public virtual void Delete(int sourceId, Guid? correlationId = null)
        {
            sourceContext.Delete(sourceId, correlationId);
        }

        public Source Restore(int sourceId, Guid? correlationId = null)
        {
            // Throws NullReferenceException when no source matches the id.
            Source source = GetById(sourceId);

            source.IsDeleted = false;

            return Save(source, correlationId);
        }

        public DateTime AliveStatus(Source source, bool aliveState)
        {
            // The ping time is taken in UTC and returned, so the caller gets exactly the stored
            // value.
            DateTime pingDateTime = DateTime.UtcNow;

            sourceContext.UpdatePing((int)source.SourceId, aliveState, pingDateTime);

            return pingDateTime;
        }

        /// <summary>
        /// Write the log text of the Source.
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="logText">New log text.</param>
        public void SaveLogText(Source source, string logText)
        {
            sourceContext.UpdateLogText((int)source.SourceId, logText);
        }

        public Source SaveSync(Source source, Guid correlationId)
        {
            // Goes through UpdateSync and never inserts, unlike Save.
            return sourceContext.UpdateSync(source, correlationId);
        }

        public bool IsNameAvailable(string sourceName)
        {
            Source source = sourceContext.SelectByName(sourceName);

            // Only an exact lookup by name is checked, so whether deleted sources still hold a
            // name depends on SelectByName.
            return (source == null);
        }
    }
}
