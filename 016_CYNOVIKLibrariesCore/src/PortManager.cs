/*
 * Manages ports through the Ports data context. Delete and Restore are soft operations: each loads
 * the port by id, flips IsDeleted and writes it back through Save, which updates because the
 * loaded port carries a PortId.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    public class PortManager
    {
        private readonly Ports portsContext;

        public PortManager(string connectionString, string domainUser)
        {
            this.portsContext = new Ports(connectionString, domainUser);
        }

        /// <summary>
        /// The first SelectAll argument is false for GetAllActive and true for GetAll.
        /// includeProcessed, filter and orderBy are forwarded unchanged.
        /// </summary>
        public IEnumerable<Port> GetAllActive(int numberOfItems, int page, string filter, bool includeProcessed, string orderBy = "")
        {
            return portsContext.SelectAll(false, numberOfItems, page, includeProcessed, filter, orderBy);
        }

        public IEnumerable<Port> GetAll(int numberOfItems, int page, string filter, bool includeProcessed, string orderBy = "")
        {
            return portsContext.SelectAll(true, numberOfItems, page, includeProcessed, filter, orderBy);
        }

        public virtual int CountAllActive(string filter, bool includeProcessed)
        {
            return portsContext.CountAll(false, includeProcessed, filter);
        }

        public virtual int CountAll(string filter, bool includeProcessed)
        {
            return portsContext.CountAll(true, includeProcessed, filter);
        }

        /// <summary>
        /// Rejects a null port before looking at PortId; a port without PortId is inserted and one
        /// with it is updated.
        /// </summary>
        public virtual Port Save(Port port)
        {
            if (port == null)
            {
                throw new ArgumentNullException("port");
            }

            if (port.PortId.HasValue)
            {
                port = this.portsContext.Update(port);
            }
            else
            {
                port = this.portsContext.Insert(port);
            }

            return port;
        }

        /// <summary>
        /// This is a soft delete: the record is kept and marked deleted through an update.
        /// </summary>
        public Port Delete(int key)
        {
            Port source = this.GetById(key);
            source.IsDeleted = true;
            return this.Save(source);
        }
        
        public Port Restore(int key)
        {
            Port port = this.GetById(key);
            port.IsDeleted = false;
            return this.Save(port);
        }

        /// <summary>
        /// This obsolete marker has no error flag, so callers only get a warning.
        /// </summary>
        [Obsolete("Use GetById")]
        public Port GetByKey(int portId)
        {
            return GetById(portId);
        }
        public Port GetById(int portId)
        {
            return portsContext.SelectById(portId);
        }
        
    }
}
