/*
 * Bundles the current Config user with the customer name, the environment name and the colour
 * shown for that environment, all as plain settable properties.
 */
using System;

using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v1_0
{
    public class Settings
    {
        public CYNOVIK.Libraries.Model.Config.User CurrentUser { get; set; }

        public string CustomerName { get; set; }

        public string Environment { get; set; }

        public string EnvironmentColor { get; set; }
    }
}
