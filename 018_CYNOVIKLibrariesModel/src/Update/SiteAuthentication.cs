/*
 * Holds the IIS authentication, impersonation and web.config encryption settings for one
 * application path, and formats them as one line of text.
 */
namespace CYNOVIK.Libraries.Model.Update
{
	public class SiteAuthentication
	{
		public string applicationPath { get; set; }
		public bool windowsAuthentication { get; set; }
		public bool anonymousAuthentication { get; set; }
		public bool impersonation { get; set; }
		public bool cryptateWebConfig { get; set; }
        public string impersonationUserName { get; set; }
		public string impersonationPassword { get; set; }
		public string webconfigpath { get; set; }
		
		public string ToString()
		{
			// A non-empty impersonation password prints as eight asterisks, while a null or empty
			// one prints as empty, so the text shows whether a password was set without revealing
			// it.
			return string.Format("Application Path: '{0}', Windows Authentication: '{1}', Anonymous Authentication: '{2}', Impersonation: '{3}', Encrypt webconfig: '{4}', Impersonation username: '{5}', Impersonation password: '{6}', webconfig path: {7}.",
				this.applicationPath,
				this.windowsAuthentication,
				this.anonymousAuthentication,
				this.impersonation,
                this.cryptateWebConfig,
				this.impersonationUserName, 
				string.IsNullOrEmpty(this.impersonationPassword) ? this.impersonationPassword : "********", 
				this.webconfigpath);
		}
	}
}
