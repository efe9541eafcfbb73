/*
 * Plain data holder that pairs a stylesheet's name and description with its XSLT text and a Liquid
 * template string.
 */
namespace CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models
{
    public class LightStylesheet
    {
        #region // Properties

        public string Name { get; set; }
        public string Description { get; set; }
        public string XSLT { get; set; }
        public string Liquid { get; set; }

        #endregion
    }
}
