/*
 * Settings for the current session: current user, permissions, and a customer name and environment
 * label with a color, carried as plain data.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v5
{
    public class Settings
    {
        public User CurrentUser { get; set; }
        public List<Permission> UserPermissions { get; set; }
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public string EnvironmentColor { get; set; }
    }
}
