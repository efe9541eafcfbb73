namespace CYNOVIK.Libraries.Model.Config.Permissions
{
    /// <summary>
    /// The object a permission is given on, stored as its number. Permissions on a message view
    /// always name the view by its id.
    /// </summary>
    public enum PermissionObjectTypes
    {
        [PermissionHasObjectId]
        InboundMessageView = 1,

        [PermissionHasObjectId]
        OutboundMessageView = 2
    }
}
