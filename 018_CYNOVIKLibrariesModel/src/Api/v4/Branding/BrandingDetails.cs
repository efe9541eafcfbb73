using System;

namespace CYNOVIK.Libraries.Model.Api.v4.Branding
{
    /// <summary>
    /// Branding data sent to clients. Icon and Logo are raw image bytes.
    /// </summary>
    public class BrandingDetails
    {
        public string Name { get; set; }

        /// <summary>
        /// Getter-only auto-property: it can only be assigned inside a constructor of this class.
        /// Setter-based deserialization and object initializers cannot set it.
        /// </summary>
        public string Version { get; }

        public string DisplayName { get; set; }

        public byte[] Icon { get; set; }

        public byte[] Logo { get; set; }

        public string CompanyName { get; set; }

        public string WebSite { get; set; }

        public string SupportSendBugReport { get; set; }

        public string SupportSendFeatureRequest { get; set; }
    }
}
