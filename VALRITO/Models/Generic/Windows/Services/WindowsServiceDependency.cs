using System.Collections.Generic;

namespace VALRITO.Models.Generic.Windows.Services
{
    /// <summary>A service in a dependency tree, with the services next to it in the same direction.</summary>
    public class WindowsServiceDependency
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public WindowsServiceStatus? Status { get; set; }

        public List<WindowsServiceDependency> WindowsServiceDependencies { get; set; }
    }
}
