/*
 * Trial flag and an optional expiry date; AlarmObject carries it but keeps it out of its XML.
 */
using System;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    public class ProductStatus
    {
        #region // Properties

        public bool IsTrial { get; set; }
        public DateTime? ExpirationDate { get; set; }

        #endregion
    }
}
