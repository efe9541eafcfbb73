/*
 * Plain data holders for a view's name, URI and description, plus an Impersonation object with an
 * enabled flag, a DomainUser and a password; every accessor just reads or writes its backing
 * field, with no checks or defaults.
 */
using VALRITO.Models.Generic.Base.Windows;
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    public class View
    {
        #region Properties
        private String name;
        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        private String uri;
        public String URI
        {
            get { return uri; }
            set { uri = value; }
        } 

        private String description;
        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Null until assigned, so code reading Enabled or the credentials must handle a missing
        /// Impersonation.
        /// </summary>
        private Impersonation impersonation;
        public Impersonation Impersonation
        {
            get { return impersonation; }
            set { impersonation = value; }
        }
        #endregion
    }

    public class Impersonation
    {
        #region Properties
        /// <summary>
        /// Defaults to false, so a new Impersonation stays disabled until set.
        /// </summary>
        private Boolean enabled;
        public Boolean Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private DomainUser domainUser;
        public DomainUser DomainUser
        {
            get { return domainUser; }
            set { domainUser = value; }
        } 

        /// <summary>
        /// Held as a plain string beside DomainUser and returned unchanged.
        /// </summary>
        private String password;
        public String Password
        {
            get { return password; }
            set { password = value; }
        }
        #endregion
    }
}
