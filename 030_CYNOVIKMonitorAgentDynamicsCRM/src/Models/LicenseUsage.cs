/*
 * Holds how the licence count is judged and its warning and error limits; GetDefaults gives
 * EvaluationType None with both limits at zero.
 */
namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// Licence thresholds of one CRM instance.
    /// </summary>
    public class LicenseUsage
    {
        public LicenseEvaluationType EvaluationType { get; set; }
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }

        public static LicenseUsage GetDefaults()
        {
            return new LicenseUsage { EvaluationType = LicenseEvaluationType.None, WarningLimit = 0, ErrorLimit = 0 };
        }
    }
}
