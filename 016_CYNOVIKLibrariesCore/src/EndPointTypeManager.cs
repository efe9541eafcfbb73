/*
 * Exposes end point type lookups, full and paged lists, and matching counts by passing each call
 * straight to a DAL EndPointTypes context. That context is built once in the constructor from the
 * same connection string and user the base manager receives. The paged list and count methods
 * accept an optional filter that defaults to an empty string.
 */
using System.Collections.Generic;
using System.Linq;

using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// This class is used to process very basic actions on the EndPointTypes
    /// </summary>
    public class EndPointTypeManager : BaseManager
    {
        private readonly global::CYNOVIK.Libraries.DAL.Config.EndPointTypes endPointTypesContext;  
        private readonly SystemParameterManager systemParameterManager;

        public EndPointTypeManager(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
            // One context is created per manager and reused by every method below, so all of them
            // read through the same connection string and user.
            endPointTypesContext = new global::CYNOVIK.Libraries.DAL.Config.EndPointTypes(connectionString, currentUser);
            systemParameterManager = new SystemParameterManager(connectionString, currentUser);
        }

        public EndPointType GetById(int endPointTypeId)
        {
            return endPointTypesContext.SelectById(endPointTypeId);
        }

        public IList<EndPointType> GetAll()
        {
            return endPointTypesContext.SelectAll().ToList();
        }

        public IList<EndPointType> GetAll(int numberOfItems, int page, string filter = "")
        {
            return endPointTypesContext.SelectAll(numberOfItems, page, filter).ToList();
        }

        /// <summary>
        /// Passes false as the DAL's first flag. GetAllWithEndPoints differs only by passing true,
        /// so the two methods differ in that single argument.
        /// </summary>
        public IList<EndPointType> GetAllWithActiveEndPoints(int numberOfItems, int page, string filter = "")
        {
            return endPointTypesContext.SelectAllWithEndPoints(false, numberOfItems, page, filter).ToList();
        }

        public IList<EndPointType> GetAllWithEndPoints(int numberOfItems, int page, string filter = "")
        {
            return endPointTypesContext.SelectAllWithEndPoints(true, numberOfItems, page, filter).ToList();
        }

        public int CountAll(string filter = "")
        {
            return endPointTypesContext.CountAll(filter);
        }

        /// <summary>
        /// Uses the same false flag as GetAllWithActiveEndPoints, so a page count built from this
        /// total lines up with that list. CountAllWithEndPoints pairs with true in the same way.
        /// </summary>
        public int CountAllWithActiveEndPoints(string filter = "")
        {
            return endPointTypesContext.CountAllWithEndPoints(false, filter);
        }

        public int CountAllWithEndPoints(string filter = "")
        {
            return endPointTypesContext.CountAllWithEndPoints(true, filter);
        }
    }
}
