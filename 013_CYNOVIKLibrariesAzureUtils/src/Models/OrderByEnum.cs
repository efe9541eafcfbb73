/*
 * Sort directions passed as orderBy when reading Logic App runs.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public enum OrderByEnum
    {
        ASC,
        DESC
    }
}
