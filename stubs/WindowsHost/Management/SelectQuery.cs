// Stand-in for System.Management.SelectQuery (WMI, Windows only): a class and a condition.
namespace System.Management
{
    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className, string condition)
            : base(string.IsNullOrEmpty(condition) ? "SELECT * FROM " + className : "SELECT * FROM " + className + " WHERE " + condition)
        {
        }
    }
}
