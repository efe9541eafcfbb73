/*
 * Holds connection-string names; the older name is marked obsolete with error set, so using it
 * fails compilation.
 */
namespace CYNOVIK.Libraries.Core
{
    public static class Constants
    {
        [System.Obsolete("Use GallerelConfigDatabaseConnectionStringName", true)]
        public const string IMConfigConnectionStringName = "IMConfig";
        public const string GallerelConfigDatabaseConnectionStringName = "GallerelConfigDatabase";
    }
}
