/*
 * Holds the view-model for an alarm mail: a title, web client address, version text and a list of
 * monitor views, each with resources carrying name, log text and status. Constructors start every
 * list empty, so callers can add items without a null check.
 */
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.Email.Models
{
    public class EmailModel
    {
        public EmailModel()
        {
            try
            {
                CreateMonitorViewsList();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        private void CreateMonitorViewsList()
        {
            this.MonitorViews = new List<EmailMonitorView>();
        }

        public string Title { get; set; }
        public string WebClientURL { get; set; }
        public string IMVersion { get; set; }
        public List<EmailMonitorView> MonitorViews { get; set; }

        /// <summary>
        /// Summarizes only the three scalar fields; the monitor views are left out.
        /// </summary>
        public override string ToString()
        {
            return $"Title: {this.Title}, WebClientURL: {this.WebClientURL}, IMVersion: {this.IMVersion}.";
        }
    }

    public class EmailMonitorView
    {
        public EmailMonitorView()
        {
            this.Resources = new List<EmailResource>();
        }

        public string Name { get; set; }
        public string Description { get; set; }

        #region Properties: Resources
        public List<EmailResource> Resources { get; set; }
        #endregion
    }

    public class EmailResource
    {
        public string Name { get; set; }
        public string LogText { get; set; }
        public int StatusCode { get; set; }
        public string Status { get; set; }
    }
}
