// Stand-in for Audit.Core.AuditScope (Audit.NET library, not served to this build): times one audited
// operation, collects its comments and custom fields, and on Dispose writes the event once through the
// data provider. Only the members part 017 (DAL) calls.
using System;

namespace Audit.Core
{
    public class AuditScope : IDisposable
    {
        private readonly AuditDataProvider _dataProvider;
        private bool _saved;

        private AuditScope(AuditScopeOptions options)
        {
            Event = options.AuditEvent ?? new AuditEvent();
            if (Event.Environment == null)
            {
                Event.Environment = new AuditEventEnvironment();
            }

            _dataProvider = options.DataProvider;
            Event.StartDate = DateTime.Now;
        }

        public static AuditScope Create(AuditScopeOptions options)
        {
            return new AuditScope(options ?? new AuditScopeOptions());
        }

        public AuditEvent Event { get; private set; }

        public void Comment(string text)
        {
            Event.Comments.Add(text);
        }

        /// <summary>
        /// With serializeAsJson the value is stored as its JSON text instead of the object.
        /// </summary>
        public void SetCustomField<TC>(string fieldName, TC value, bool serializeAsJson = false)
        {
            Event.CustomFields[fieldName] = serializeAsJson ? (object)Newtonsoft.Json.JsonConvert.SerializeObject(value, Configuration.JsonSettings) : value;
        }

        public void Dispose()
        {
            if (_saved)
            {
                return;
            }

            _saved = true;
            Event.Duration = (int)(DateTime.Now - Event.StartDate).TotalMilliseconds;
            if (_dataProvider != null)
            {
                _dataProvider.InsertEvent(Event);
            }
        }
    }
}
