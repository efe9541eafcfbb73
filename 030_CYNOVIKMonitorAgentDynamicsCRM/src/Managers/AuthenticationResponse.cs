/*
 * Holds the fields of a token endpoint reply, with snake_case property names matching the OAuth
 * 2.0 response fields so a JSON reply can bind to them by name.
 */
namespace CYNOVIK.MonitorAgent.DynamicsCRM.Managers
{
    public class AuthenticationResponse
    {
        public string token_type { get; set; }
        public string scope { get; set; }
        public int expires_in { get; set; }
        public int ext_expires_in { get; set; }
        public long expires_on { get; set; }
        public long not_before { get; set; }
        public string resource { get; set; }
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }
}
