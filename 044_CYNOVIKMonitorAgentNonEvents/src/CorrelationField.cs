/*
 * Holds a search field's id and name, copied from a SearchFieldValue, as a data contract in which
 * only these two marked properties are serialized.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
    using CYNOVIK.Libraries.Model.Log;  
    using System.Runtime.Serialization;
    [DataContract]
    public class CorrelationField
    {
        [DataMember]
        public int SearchFieldId { get; set; }

        [DataMember]
        public string SearchFieldName { get; set; }
        

        /// <summary>
        /// A null sfv throws a NullReferenceException here.
        /// </summary>
        public CorrelationField(SearchFieldValue sfv)
        {
            this.SearchFieldId = sfv.SearchFieldId;
            this.SearchFieldName = sfv.Name;
        }
    }
}
