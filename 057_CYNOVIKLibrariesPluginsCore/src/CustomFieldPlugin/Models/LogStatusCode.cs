/*
 * Class with only an empty constructor; it carries no data.
 */
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    public class LogStatusCode
    {
        #region // Constructor

        public LogStatusCode ()
        {
        }

        #endregion
    }
}
