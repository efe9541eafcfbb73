/*
 * Builds the option lists that the File Folder configuration form shows in its select fields, each
 * as a dictionary from a stored key to display text. The enum-based lists are filled by reflection
 * over the enum's values, the culture list from the specific cultures, and the expression-type
 * list is fixed by hand. SchemaJsonHelper hands an instance of this class to the form container as
 * its values, so these public fields are serialized alongside the schema.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net.FtpClient;
    using CYNOVIK.MonitorAgent.FileFolder.Models;
    using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
    using NFSLibrary;

    public class FileFolderStaticValues : IValues
    {
        /// <summary>
        /// The keys 0 to 3 are set by hand. Json.NET writes them as string property names, which is
        /// why the select that reads this list turns each key back into a number with key*1.
        /// </summary>
        public Dictionary<int, string> ExpressionType = new Dictionary<int, string> { { 3, "Json Path" }
                                                                                    , { 0, "RegEx" }
                                                                                    , { 1, "RegEx Match" }
                                                                                    , { 2, "XPath" }
                                                                                    };

        /// <summary>
        /// The lists the File Folder form (RemoteConfigJsonHelper) selects from: each enum's
        /// numeric value and name, and the specific cultures by name.
        /// </summary>
        public Dictionary<string, string> CultureInfoList = CultureInfo.GetCultures(CultureTypes.SpecificCultures).ToDictionary(c => c.Name, c => string.Format("{0} ({1})", c.NativeName, c.Name));
        public Dictionary<int, string> TimeEvaluationType = EnumList(typeof(TimeEvaluationType));
        public Dictionary<int, string> NfsVersionList = EnumList(typeof(NFSClient.NFSVersion));
        public Dictionary<int, string> NfsEncodingList = EnumList(typeof(NfsEncoding));
        public Dictionary<int, string> EncryptionModeList = EnumList(typeof(FtpEncryptionMode));
        public Dictionary<int, string> FtpDataConnectionTypeList = EnumList(typeof(FtpDataConnectionType));

        /// <summary>
        /// Each value is cast to int. This only works for enums whose underlying type is int; other
        /// underlying types throw InvalidCastException when the boxed value is unboxed. If an enum
        /// has two names with the same number, Enum.GetValues returns that number twice and
        /// ToDictionary throws ArgumentException on the duplicate key.
        /// </summary>
        private static Dictionary<int, string> EnumList(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<object>().ToDictionary(v => (int)v, v => v.ToString());
        }
    }
}
