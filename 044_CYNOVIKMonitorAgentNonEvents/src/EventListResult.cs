/*
 * Holds the values describing a list of events: a title, a description, a search time span, an
 * ack/nack setting, an event count, a search field name and the events themselves. Every property
 * is a plain getter and setter over its own private field, with no checks or derived values, so
 * callers must fill in and keep consistent whatever fields they rely on.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents
{
    /// <summary>
    /// contains all the possible properties of a list of events
    /// </summary>
    public class EventListResult
    {
        // Title
        private string _Title;
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
            }
        }

        // Description
        private string _Description;
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        // SearchTimeSpan
        private SearchTimeSpan _SearchTimeSpan;
        public SearchTimeSpan SearchTimeSpan
        {
            get
            {
                return _SearchTimeSpan;
            }
            set
            {
                _SearchTimeSpan = value;
            }
        }

        // WaitForAckNack
        private string _WaitForAckNack;
        /// <summary>
        /// Kept as a string rather than a flag, so the value is stored exactly as given and never
        /// parsed here.
        /// </summary>
        public string WaitForAckNack
        {
            get
            {
                return _WaitForAckNack;
            }
            set
            {
                _WaitForAckNack = value;
            }
        }

        // NumberOfEvents
        private int _NumberOfEvents;
        /// <summary>
        /// Set on its own and never recomputed, so it can differ from Events.Count unless the
        /// caller keeps them in step.
        /// </summary>
        public int NumberOfEvents
        {
            get
            {
                return _NumberOfEvents;
            }
            set
            {
                _NumberOfEvents = value;
            }
        }

        private string _SearchFieldName;
        /// <summary>
        /// Stored as given, with no check that it names a real field.
        /// </summary>
        public string SearchFieldName
        {
            get { return _SearchFieldName; }
            set { _SearchFieldName = value; }
        }
        
        // Events        
        private List<EventDetails> _Events;
        /// <summary>
        /// Null until assigned. The setter keeps the list reference it is handed, so later changes
        /// to that list show through this property.
        /// </summary>
        public List<EventDetails> Events
        {
            get
            {
                return _Events;
            }
            set
            {
                _Events = value;
            }
        }
    }
}
