using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// Licence type and seat counts of a CRM instance, as read from CRM or from its stored row.
    /// </summary>
    public class LicenseInformation
    {
        public LicenseInformation() { }

        public LicenseInformation(DbDynamicsInstance instance)
        {
            LicenseTypeId = instance.LicenseTypeId;
            AvailableCount = instance.LicenseAvailableCount ?? 0;
            UsingCount = instance.LicenseUsingCount ?? 0;
        }

        public string LicenseTypeId { get; set; }
        public string LicenseType { get { return LicenseTypeId; } }
        public int AvailableCount { get; set; }
        public int UsingCount { get; set; }
    }
}
