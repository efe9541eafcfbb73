namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
    using System.Collections.Generic;

    /// <summary>
    /// Static lookup tables the form reads through the container's values object; each public field
    /// becomes a named table under it.
    /// </summary>
    public class FileFolderStaticValues : IValues
    {
        /// <summary>
        /// Keys are the values stored for a folder's time evaluation type and the labels are only
        /// for display, so changing a key changes the meaning of values already saved. Newtonsoft
        /// writes these int keys as JSON strings.
        /// </summary>
        public Dictionary<int, string> ExpressionType = new Dictionary<int, string> { { 3, "Json Path" }
                                                                                    , { 0, "RegEx" }
                                                                                    , { 1, "RegEx Match" }
                                                                                    , { 2, "XPath" }
                                                                                    };
    }
}
