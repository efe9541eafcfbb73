#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils;
using VALRITO.Libraries.Api.Extentions;
#endregion

namespace CYNOVIK.Libraries.Core
{

    /// <summary>
    /// This class define the business rules around the message Views managament
    /// </summary>
    public class MessageViewManager
    {
        //Class members, defines the private properties for the class.
        #region Private Properties
        private readonly MessageViews messageViewsContext;
        private const string cacheKey = "cnfg_MessageViews_SelectByKey";
        #endregion

        //Class constructor logic
        #region Public Methods

        /// <summary>
        /// Public constructor for the Class, that creates a reference for the database connection, will used for the acces to the database.
        /// </summary>
        /// <param name="connectionString">The connection string for the database.</param>
        /// <param name="domainUser">User logged in</param>
        public MessageViewManager(string connectionString, string domainUser)
        {
            messageViewsContext = new MessageViews(connectionString, domainUser);
        }
        #endregion

        #region Queries
        /// <summary>
        /// Gets all the MessageView
        /// </summary>
        /// <returns>MessageView</returns>
        public IList<MessageView> GetAll()
        {
            return messageViewsContext.SelectAll(true).ToList();
        }
        /// <summary>
        /// Gets all message views with pagination and filtering options
        /// </summary>
        /// <param name="numberOfItems">The number of items to return.</param>
        /// <param name="page">The page with the selection</param>
        /// <param name="filter">The value to filter the selection</param>
        /// <returns>A list of message views</returns>
        public IList<MessageView> GetAll(int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return messageViewsContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
        }
        /// <summary>
        /// Count the number of message views with filtering options
        /// </summary>
        /// <param name="s">Value to filter</param>
        /// <returns>Count of objects to get</returns>
        public int CountAll(string s = "")
        {
            return messageViewsContext.CountAll(true, s);
        }
        /// <summary>
        /// Gets all the MessageView
        /// </summary>
        /// <returns>MessageView</returns>
        public IList<MessageView> GetAllActive()
        {
            return messageViewsContext.SelectAll(false).ToList();
        }
        /// <summary>
        /// Gets all message views with pagination and filtering options
        /// </summary>
        /// <param name="numberOfItems">The number of items to return.</param>
        /// <param name="page">The page with the selection</param>
        /// <param name="filter">The value to filter the selection</param>
        /// <returns>A list of message views</returns>
        public IList<MessageView> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return messageViewsContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
        }
        /// <summary>
        /// Count the number of message views with filtering options
        /// </summary>
        /// <param name="s">Value to filter</param>
        /// <returns>Count of objects to get</returns>
        public int CountAllActive(string s = "")
        {
            return messageViewsContext.CountAll(false, s);
        }
        /// <summary>
        /// Get a MessageView By key.
        /// </summary>
        /// <param name="key">MessageView Key.</param>
        /// <returns>MessageView</returns>
        public MessageView GetByKey(int key)
        {

            // The key is the prefix plus the decimal key, so key 42 is cached under
            // "cnfg_MessageViews_SelectByKey42"; InvalidateCache builds the same string and must
            // stay in step with this format.
            string cacheKey = "cnfg_MessageViews_SelectByKey" + key.ToString();


            Cache cache = new Cache();
            MessageView cachedMessageView = (MessageView)cache.Get(cacheKey);
            if (cachedMessageView == null)
            {
                // On a cache miss the view is read from the database, and the result may be null
                // when the key does not exist.
                cachedMessageView = messageViewsContext.SelectByKey(key);
                if (cachedMessageView != null)
                {
                    // Only a found view is cached, so a missing key goes to the database on every
                    // call; a cached view is kept for the absoluteExpiration value of 10 given to
                    // Cache.Add.
                    cache.Add(cacheKey, cachedMessageView, CachePriority.Default, absoluteExpiration: 10);
                }
            }

            return cachedMessageView;

        }
        /// <summary>
        /// Get a MessageView By key, checking if the user has authorization to use it
        /// </summary>
        /// <param name="key">MessageView Key.</param>
        /// <param name="userId">User Id, currently logged in user</param>
        /// <returns>MessageView</returns>
        public MessageView GetByKey(int key, int userId)
        {
            // This overload reads the database directly, so it never uses or fills the cache that
            // the single-argument GetByKey keeps.
            var cachedMessageView = messageViewsContext.SelectByKey(key);
            if (cachedMessageView == null)
            {
                // A missing view is reported as an ArgumentException rather than a null return,
                // unlike the single-argument GetByKey.
                throw new ArgumentException("The view does not exist");
            }

            // if the message view is not associated with a role the user is part of, it will not return
            if (!cachedMessageView.Roles.Any(r => r.Users.Any(u => u.UserId == userId)))
            {
                throw new ArgumentException(String.Format("The current user is not allowed to use the view {0}",
                    cachedMessageView.Name));
            }

            return cachedMessageView;
        }
       
        /// <summary>
        /// Get a MessageView By name.
        /// </summary>
        /// <param name="name">MessageView name.</param>
        /// <returns>MessageView</returns>
        public MessageView GetByName(string name)
        {
            
                return messageViewsContext.SelectByName(name);
            

        }
        /// <summary>
        /// Get list of message views by roles
        /// </summary>
        /// <param name="roles">Roles to get message views by</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsByRole(IList<Role> roles)
        {
            IList<MessageView> messageViews = new List<MessageView>();
            // An empty role list returns an empty list without touching the database.
            if (roles.Count > 0)
            {
                // Each role is queried separately and the results are merged with
                // MessageViewComparer, so a view reachable through several roles appears once;
                // this makes one database call per role.
                messageViews = roles
                    .Select(role => messageViewsContext.SelectByRole(role))
                    .Aggregate(messageViews, (current, mv) =>
                        current.Union(mv, new MessageViewComparer()).ToList());
            } 
            return messageViews.ToList();
        }
        /// <summary>
        /// Get list of message views by roles
        /// </summary>
        /// <param name="roles">Roles to get message views by</param>
        /// <param name="numberOfItems">Number of items to pull</param>
        /// <param name="page">Page in the result being requested</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsByRole(IList<Role> roles, int numberOfItems, int page)
        {
            IList<MessageView> messageViews = new List<MessageView>();
            if (roles.Count > 0)
            {
                // All roles are queried together so that paging applies to the combined result.
                messageViews =
                    messageViewsContext.SelectByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString())), numberOfItems, page, "").ToList();
            }
            return messageViews.ToList();
        }
        /// <summary>
        /// Gets Message views by roles
        /// </summary>
        /// <param name="roles">list of roles</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsByRoles(IList<Role> roles)
        {
            IList<MessageView> messageViews = new List<MessageView>();
            if (roles.Count > 0)
            {
                // Role ids are sent as one comma-separated string, for example roles 3 and 7
                // become "3,7"; every role must have a RoleId, because reading Value on an empty
                // id throws.
                messageViews =
                    messageViewsContext.SelectByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString()))).ToList();
            }
            return messageViews.ToList();
        }
        /// <summary>
        /// Gets a list of message views by roles
        /// </summary>
        /// <param name="roles">List of roles</param>
        /// <param name="numberOfItems">number of items to return in page</param>
        /// <param name="page">Page of items to get</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsByRoles(IList<Role> roles, int numberOfItems, int page, string s = "")
        {
            IList<MessageView> messageViews = new List<MessageView>();
            if (roles.Count > 0)
            {
                messageViews =
                    messageViewsContext.SelectByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString())), numberOfItems, page, s).ToList();
            }
            return messageViews.ToList();
        }

        /// <summary>
        /// Gest a light list of message views with a particular roles
        /// </summary>
        /// <param name="roles">List of roles</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsLightByRoles(IList<Role> roles)
        {
            IList<MessageView> messageViews = new List<MessageView>();
            if (roles.Count > 0)
            {
                // The cache key carries the role ids in the order given, so roles 3,7 and 7,3 are
                // cached under separate entries.
                String cacheKey = "cnfg_MessageViews_SelectByKeyByRoles" + String.Join(",", roles.Select(x => x.RoleId.Value.ToString()));


                Cache cache = new Cache();
                // The cached object is the same list instance for every caller until it expires,
                // so a caller that changes the returned list changes what later callers see.
                messageViews = (List<MessageView>)cache.Get(cacheKey);
                if (messageViews == null)
                {
                    messageViews =
                        messageViewsContext.SelectLightByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString()))).ToList();
                    // The result of ToList is never null, so this check always passes and an empty
                    // result is cached too.
                    if (messageViews != null)
                    {
                        cache.Add(cacheKey, messageViews, CachePriority.Default, absoluteExpiration: 10);
                    }
                }
            }
            
            return messageViews;
        }

        /// <summary>
        /// Gets a light list of message view with a particula roles and pagination attributes.
        /// </summary>
        /// <param name="roles">List of roles</param>
        /// <param name="numberOfItems">The number of items to return from search</param>
        /// <param name="page">Page range of search</param>
        /// <param name="filter">Keyword to search by</param>
        /// <param name="orderBy">Order by statement to order return</param>
        /// <returns>List of message views</returns>
        public IList<MessageView> GetMessageViewsLightByRoles(IList<Role> roles, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
              IList<MessageView> messageViews = new List<MessageView>();
            if (roles.Count > 0)
            {
                messageViews =
                    messageViewsContext.SelectLightByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString())), numberOfItems, page, filter, orderBy).ToList();
            }
            return messageViews.ToList();
        }

        /// <summary>
        /// Count the number of message views that a particular role is assigned to
        /// </summary>
        /// <param name="roles">List of roles to sum up</param>
        /// <param name="s">String of words to filter query by</param>
        /// <returns>Number of message view items</returns>
        public int CountByRoles(IList<Role> roles, string s = "")
        {
            // With no roles the count is zero and the database is not queried.
            return roles.Count == 0 ? 0 : messageViewsContext.CountByRoles(String.Join(",", roles.Select(x => x.RoleId.Value.ToString())), s);
        }
        #endregion
        
        /// <summary>
        /// This method saves a message view data
        /// </summary>
        /// <param name="messageView">message view</param>
        /// <param name="correlationId">correlation Id</param>
        /// <returns>MessageView</returns>
        public MessageView Save(MessageView messageView, Guid? correlationId)
        {
            // A view with an id is treated as existing and updated; one without an id is inserted.
            if (messageView.MessageViewId.HasValue)
            {
                // The cache entry is cleared before the update so that later reads by key do not
                // return the old copy.
                this.InvalidateCache(messageView);
                return messageViewsContext.Update(messageView, correlationId);
            }

            return messageViewsContext.Insert(messageView, correlationId);
        }

        /// <summary>
        /// Clears the cache for the requested message view
        /// </summary>
        /// <param name="messageView">message view</param>
        public void InvalidateCache(MessageView messageView)
        {
            if (messageView != null)
            {
                if (messageView.MessageViewId.HasValue)
                {

                    string cacheKey = "cnfg_MessageViews_SelectByKey" + messageView.MessageViewId.ToString();

                    Cache cache = new Cache();
                    // The entry is only removed when it is present.
                    if ((MessageView)cache.Get(cacheKey) != null)
                    {
                        cache.Remove(cacheKey);
                    }
                }
            }
        }

        /// <summary>
        /// This method physically deletes a message view
        /// </summary>
        /// <param name="messageView">message view</param>
        public void Delete(MessageView messageView)
        {
            // The cache is cleared before the database delete, so a read by key made between the
            // two steps can store the view in the cache again.
            InvalidateCache(messageView);
            messageViewsContext.Delete(messageView);
        }

        /// <summary>
        /// This method has the service restore a logically deleted message view
        /// </summary>
        /// <param name="key">key for message view</param>
        /// <param name="correlationId">correlation Id</param>
        /// <returns>MessageView</returns>
        public MessageView Restore(int key, Guid? correlationId = null)
        {
            // This goes through the cached lookup, so a view that is still cached can be restored
            // from its cached copy; an unknown key returns null and the next line throws a
            // NullReferenceException.
            MessageView messageView = this.GetByKey(key);
            messageView.IsDeleted = false;

            // Save sees an existing id and performs an update, which also clears the cache entry
            // for this view.
            return Save(messageView, correlationId);
        }
    }
}
