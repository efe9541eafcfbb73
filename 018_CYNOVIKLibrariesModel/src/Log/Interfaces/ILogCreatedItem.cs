/*
 * Contract for log items that record only their creator and creation time.
 */
using CYNOVIK.Libraries.Model.Log.Types;

namespace CYNOVIK.Libraries.Model.Log.Interfaces
{
    public interface ILogCreatedItem
    {
        string CreatedBy { get; set; }
        System.DateTimeOffset Created { get; set; }
    }
}
