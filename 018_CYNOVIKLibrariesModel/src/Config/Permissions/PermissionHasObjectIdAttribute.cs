using System;

namespace CYNOVIK.Libraries.Model.Config.Permissions
{
    /// <summary>
    /// Defines attribute to enable master access support in the permissions.
    /// </summary>
    public class PermissionHasObjectIdAttribute : Attribute
    {
    }
}
