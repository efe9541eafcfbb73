/*
 * Lists SSIS runtime message types on an int base, with each number used by one name only, so
 * casting a listed code back and calling ToString gives a single name; Unknown is -1.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.SSISDB {
    // http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.dts.runtime.wrapper.dtsmessagetype.aspx
    public enum SSISMessageTypes {
        Unknown = -1,
        OnError = 120,
        OnWarning = 110,
        OnInformation = 70,
        OnPreValidate = 10,
        OnPostValidate = 20,
        OnPreExecute = 30,
        OnPostExecute = 40,
        OnProgress = 60,
        OnStatusChange = 50,
        OnQueryCancel = 100,
        OnTaskFailed = 130,
        OnDiagnostic = 90,
        OnCustom = 200,
        OnDiagnosticEx = 140,
        OnNonDiagnostic = 400,
        OnVariableValueChanged = 80
    }
}
