/*
 * Lists SSIS message and event type codes on a short underlying type.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.SSISDB
{
    public enum SSISMessageTypes : short
    {
        /// <summary>
        /// Several names share one code, for example 20 for OnPreValidate, OnProgress and
        /// PackageStart, and 70 for Information, OnQueryCancel and PreExecute. A value cast from
        /// such a number equals every one of those members, and ToString returns one of them with
        /// no set rule for which. Each code from 200 upward is used by one name only.
        /// </summary>
        Unknown = -1
        , Custom = 80
        , Diagnostic = 120
        , ExecutingPackage = 30
        , Error = 1
        , Failure = 110
        , Information = 70
        , OnError = 130
        , OnInformation = 10
        , OnPipelineRowsSent = 40
        , OnPostExecute = 50
        , OnPostValidate = 60
        , OnPreExecute = 35
        , OnPreValidate = 20
        , OnProgress = 20
        , OnQueryCancel = 70
        , OnTaskFailed = 90
        , OnVariableValueChanged = 80
        , OnWarning = 100
        , PackageEnd = 40
        , PackageInitialization = 10
        , PackageStart = 20
        , PreValidate = 50
        , PreExecute = 70
        , PostExecute = 80
        , Progress = 60
        , QueryCancel = 90
        , PipelineComponentTime = 125
        , VariableValueChanged = 140
        , PipelineBufferLeak = 150
        , PipelineExecutionTrees = 160
        , PipelineInitialization = 170
        , ExecutionStarted = 200
        , ExecutionSuccess = 201
        , ExecutionFailure = 202
        , PreValidateStarted = 203
        , PreValidateSuccess = 204
        , PreValidateFailure = 205
        , PackagePreExecuteFailure = 211
        , PackagePreExecuteSuccess = 210
        , PackagePreExecuteStarted = 209
        , PackagePostExecuteFailure = 214
        , PackagePostExecuteSuccess = 213
        , PackagePostExecuteStarted = 212
        , TaskPreExecuteFailure = 222
        , TaskPreExecuteSuccess = 221
        , TaskPreExecuteStarted = 220
        , TaskPostExecuteFailure = 225
        , TaskPostExecuteSuccess = 224
        , TaskPostExecuteStarted = 223
        , ProgressReportStarted = 227
        , StatusChange = 228
        , Stopping = 229
        , BreakpointSet = 230
        , BreakpointHit = 231

    }
}
