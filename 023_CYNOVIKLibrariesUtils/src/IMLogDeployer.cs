using CYNOVIK.Libraries.Model.Config.SystemParameters;

namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// Deploys a log database with the file locations of one DatabaseConfiguration (the ImLogLocations
    /// system parameter) passed to the package as its CustomPath* variables.
    /// </summary>
    public class IMLogDeployer
    {
        public string SqlPackagePath { get; set; } = IMDatabase.FindSqlPackage(".", 200);

        public string DeployWithSqlPackage(string databaseName, string server, string dacPacPath, DatabaseConfiguration configuration)
        {
            return IMDatabase.DeployWithSqlPackage(this.SqlPackagePath, databaseName, server, dacPacPath,
                "/Properties:PopulateFilesOnFileGroups=False" +
                $" /v:CustomPathData=\"{configuration.CustomPathData ?? "null"}\"" +
                $" /v:CustomPathImagedata=\"{configuration.CustomPathImagedata ?? "null"}\"" +
                $" /v:CustomPathIndex=\"{configuration.CustomPathIndex ?? "null"}\"");
        }
    }
}
