using System.Collections.Generic;

namespace VALRITO.Models.Generic.Windows.Services
{
    /// <summary>One Windows service of a server as WindowsServices.GetAll lists it.</summary>
    public class WindowsServiceDetails
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public WindowsServiceStatus Status { get; set; }

        public WindowsServiceStartupType? StartupType { get; set; }

        public bool DelayedAutoStart { get; set; }

        public string PathToExecutable { get; set; }

        public string AccountName { get; set; }

        /// <summary>The names of the services this one needs running.</summary>
        public List<string> DependsOn { get; set; }
    }
}
