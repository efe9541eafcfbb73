/*
 * Flat record of one publishing profile: publish method, target url, site, user name and
 * credential, database connection strings and related links. Every field is a plain string and the
 * class holds no logic.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites
{
    public class PublishingProfile
    {
        public string profileName { get; set; }
        public string publishMethod { get; set; }
        public string publishUrl { get; set; }
        public string msdeploySite { get; set; }
        public string userName { get; set; }
        public string userPWD { get; set; }
        public string destinationAppUrl { get; set; }
        public string SQLServerDBConnectionString { get; set; }
        public string mySQLDBConnectionString { get; set; }
        public string hostingProviderForumLink { get; set; }
        public string controlPanelLink { get; set; }
        public string webSystem { get; set; }
    }
}
