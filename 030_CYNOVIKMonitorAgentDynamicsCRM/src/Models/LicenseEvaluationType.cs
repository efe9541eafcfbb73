namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// How the licence count is evaluated; the configuration schema names the same values
    /// UsedImportLicensesMax and FreeImportLicensesMin.
    /// </summary>
    public enum LicenseEvaluationType
    {
        None = 0,
        Used = 1,
        Free = 2,
        UsedImportLicensesMax = Used,
        FreeImportLicensesMin = Free
    }
}
