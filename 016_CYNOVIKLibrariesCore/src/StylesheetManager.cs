using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Wraps the Stylesheets context. The boolean passed to SelectAll and CountAll is true for the
    /// All methods and false for the Active methods.
    /// </summary>
    public class StylesheetManager
    {
        private readonly Stylesheets stylesheetContext;

        public StylesheetManager(string connectionString, string domainUser)
        {
            this.stylesheetContext = new Stylesheets(connectionString, domainUser);
        }
        
        public IList<Stylesheet> GetAll()
        {
            return stylesheetContext.SelectAll(true);
        }
        
        public IList<Stylesheet> GetAllActive()
        {
            return stylesheetContext.SelectAll(false);
            }

        public IList<Stylesheet> GetAll(int numberOfItems, int page, string s = "", string orderBy = "")
        {
            return stylesheetContext.SelectAll(true, numberOfItems, page, s, orderBy);
        }

        public IList<Stylesheet> GetAllActive(int numberOfItems, int page, string s = "", string orderBy = "")
        {
            return stylesheetContext.SelectAll(false, numberOfItems, page, s, orderBy);
        }
        
        public int CountAll(string s = "")
        {
            return stylesheetContext.CountAll(true, s);
        }

        public int CountAllActive(string s = "")
        {
            return stylesheetContext.CountAll(false, s);
        }

     
        /// <summary>
        /// Returns all Stylesheets processing the specified messagetype ID
        /// </summary>
        public IList<Stylesheet> GetAllForMessageTypeByKey(int messageTypeId)
        {
            return stylesheetContext.SelectAllForMessageTypeByKey(messageTypeId);
        }

        public IList<Stylesheet> GetAllForMessageTypeByKeyNoXslt(int messageTypeId)
        {
            // This is a variant of GetAllForMessageTypeByKey for the same message type, judged by
            // its name to leave out the XSLT content.
            return stylesheetContext.SelectAllForMessageTypeByKeyNoXslt(messageTypeId);
        }

        /// <summary>
        /// Returns all Stylesheets processing the specified messagetype ID
        /// </summary>
        public IList<Stylesheet> GetLightByMessageType(int messageTypeId)
        {
            return stylesheetContext.SelectLightByMessageType(messageTypeId);
        }

        /// <summary>
        /// Returns a Stylesheet by its internal ID.
        /// </summary>
        [System.Obsolete("Use GetById")]
        public Stylesheet GetByKey(int stylesheetId)
        {
            return GetById(stylesheetId);
        }
        /// <summary>
        /// Returns a Stylesheet by its internal ID.
        /// </summary>
        public Stylesheet GetById(int stylesheetId)
        {
            return stylesheetContext.SelectById(stylesheetId);
        }

        /// <summary>
        /// Returns a Stylesheet by its name.
        /// </summary>
        public Stylesheet GetByName(string name)
        {
            return stylesheetContext.SelectByName(name);
        }

        public virtual void Delete(Stylesheet stylesheet)
        {
            // Delete passes the whole stylesheet to the context, while Restore works by clearing
            // IsDeleted.
            this.stylesheetContext.Delete(stylesheet);
        }

        /// <summary>
        /// Updated existing Stylesheet or creates a new Stylesheet if no ID exists.
        /// </summary>
        public virtual Stylesheet Save(Stylesheet stylesheet)
        {
	        // A stylesheet with an id is updated and one without an id is inserted.
	        if (stylesheet.StylesheetId.HasValue)
	        {
		        return this.stylesheetContext.Update(stylesheet);
	        }
	        else
	        {
		        return this.stylesheetContext.Insert(stylesheet);
	        }
        }

        public Stylesheet Restore(int key)
        {
            // This throws NullReferenceException when no stylesheet has this id.
            Stylesheet stylesheet = this.GetById(key);
            stylesheet.IsDeleted = false;
            return this.Save(stylesheet);
        }

        /// <summary>
        /// Check if name available for reuse
        /// </summary>
        /// <param name="stylesheetName">Name to Check</param>
        /// <returns>True if available</returns>
        public bool IsNameAvailable(string stylesheetName)
        {
            // A name is available only when no stylesheet with that name exists.
            Stylesheet stylesheet = this.stylesheetContext.SelectByName(stylesheetName);

            return stylesheet == null;
        }
    }
}
