// Stand-in for System.Management.ObjectQuery (WMI, Windows only): a WQL text.
namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; protected set; }
    }
}
