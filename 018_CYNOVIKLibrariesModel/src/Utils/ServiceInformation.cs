namespace CYNOVIK.Libraries.Model.Utils
{
    /// <summary>
    /// Its is used when collecting monitoring information about system services in the parcels.
    /// </summary>
    public class ServiceInformation
    {
        
        /// <summary>
        /// Plain holder for the details gathered about one system service; every value is kept as
        /// the string it was read as.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string StartMode { get; set; }
        public string StartName { get; set; }
    }
}
