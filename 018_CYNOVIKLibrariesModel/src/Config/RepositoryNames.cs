/*
 * Names the six repository kinds as strings; MessageType and EndPoint are singular while the other
 * four are plural.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public static class RepositoryNames
    {
        public const string Integrations = "Integrations";
        public const string Services = "Services";
        public const string Contracts = "Contracts";
        public const string MessageType = "MessageType";
        public const string EndPoint = "EndPoint";
        public const string Systems = "Systems";
    }
}
