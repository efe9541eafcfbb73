/*
 * Plain data classes for an email: a title, web client URL and version, plus nested monitor views
 * and their resources. The constructors create the list properties, so a new object never starts
 * with a null collection. EmailAlarm fills Title, WebClientURL and IMVersion but reads only Title
 * back.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.Email.Models
{
    public class EmailModel
    {
        public EmailModel() {
            try
            {
                this.CreateMonitorViewsList();
            }
            catch (Exception ex) {
                throw ex;
            }
        }
        private void CreateMonitorViewsList()
        {
            this.MonitorViews = new List<EmailMonitorView>();
        }
        public String Title { get; set; }
        public String WebClientURL { get; set; }
        public String IMVersion { get; set; }
        public List<EmailMonitorView> MonitorViews { get; set; }
        /// <summary>
        /// MonitorViews is left out, so the text does not change with the list's contents.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Title: {0}, WebClientURL: {1}, IMVersion: {2}.",
                this.Title,
                this.WebClientURL,
                this.IMVersion);
        }
    }
    public class EmailMonitorView
    {
        public EmailMonitorView()
        {
            this.Resources = new List<EmailResource>();
        }
        public String Name { get; set; }
        public String Description { get; set; }
        public List<EmailResource> Resources { get; set; }
    }
    public class EmailResource
    {
        public String Name { get; set; }
        public String LogText { get; set; }
        public Int32 StatusCode { get; set; }
        public String Status { get; set; }
    }
}
