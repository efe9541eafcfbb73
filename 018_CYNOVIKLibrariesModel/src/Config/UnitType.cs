/*
 * Time units from Seconds 0 to Years 6, in order of increasing length.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum UnitType
    {
        Seconds,
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years
    }
}
