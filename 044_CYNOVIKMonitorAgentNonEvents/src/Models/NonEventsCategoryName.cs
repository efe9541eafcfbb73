/*
 * Category name strings for the non-event check kinds, including a partial floating interval that
 * the service contract has no operations for.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    public static class NonEventsCategoryName
    {
        public const string FULLINTERVAL = "Non Events - Full Interval";
        public const string PARTIALINTERVAL = "Non Events - Partial Interval";
        public const string PARTIALFLOATINGINTERVAL = "Non Events - Partial Floating Interval";
        public const string MONTHLYINTERVAL = "Non Events - Monthly Interval";
        public const string ACKNAK = "Non Events - ACK/NAK";
    }
}
