namespace CYNOVIK.Libraries.Model.Config.Permissions
{
    /// <summary>
    /// Class that defines the set of object types used for Monitor View Permissions
    /// </summary>
    public class MonitorViewPermissionObjectTypes
    {
        

    }
}
