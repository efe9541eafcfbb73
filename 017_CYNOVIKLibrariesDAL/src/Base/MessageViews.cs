/*
 * Links a message view to its roles and to the permissions those roles hold, using the Roles and
 * Permissions contexts passed in instead of its own connection. The view's config item type picks
 * the permission object type, inbound or outbound, and that type together with MessageViewId keys
 * the permission lookups and writes. SelectRoles attaches to each role the permissions with the
 * same RoleId. The insert-or-update and delete helpers pass the view's current Roles alongside
 * oldRoles, so the contexts receive both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Permissions;
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.DAL.Base
{
    public class MessageViews : DataAccess
    {
        public MessageViews(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }


        /// <summary>
        /// MessageViewId must have a value, because .Value on an empty nullable throws
        /// InvalidOperationException before any query runs.
        /// </summary>
        internal static List<Model.Config.Role> SelectRoles(MessageView messageView, Roles rolesContext, Permissions permissionsContext)
        {
            var permissionViewType = GetPermissionViewType(messageView);
            var roles = rolesContext.SelectByMessageViewId(messageView.MessageViewId.Value, true);
            var permissions = permissionsContext.SelectByObject(permissionViewType, messageView.MessageViewId.Value);

            foreach (var role in roles)
            {
                // A role with no matching permission gets an empty list rather than null, and
                // permissions whose RoleId matches none of the roles are dropped.
                role.Permissions = permissions.Where(op => op.RoleId == role.RoleId).ToList();
            }

            return roles;
        }


        /// <summary>
        /// Roles are written before their permissions, and both writes use the same correlationId.
        /// </summary>
        internal static void InsertOrUpdateRolesAndPermissions(MessageView messageView, List<Model.Config.Role> oldRoles, Roles rolesContext, Permissions permissionsContext, Guid correlationId)
        {
            var permissionViewType = GetPermissionViewType(messageView);
            rolesContext.WithoutTransaction_InsertOrUpdateRolesInMessageView(messageView.MessageViewId.Value, messageView.Roles, oldRoles, correlationId);
            permissionsContext.WithoutTransaction_InsertOrUpdateInRolesInObject(permissionViewType, messageView.MessageViewId.Value, messageView.Roles, oldRoles, correlationId);
        }


        internal static void DeleteRolesAndPermissions(MessageView messageView, List<Model.Config.Role> oldRoles, Roles rolesContext, Permissions permissionsContext, Guid correlationId)
        {
            // Unlike insert-or-update, the permission delete takes no permission object type or
            // view id, only the two role lists.
            rolesContext.WithoutTransaction_DeleteRolesInMessageView(messageView.MessageViewId.Value, messageView.Roles, oldRoles, correlationId);
            permissionsContext.WithoutTransaction_DeleteInRolesInObject(messageView.Roles, oldRoles, correlationId);
        }


        public void DeleteRolesInMessageView(MessageView messageView, List<Model.Config.Role> roles)
        {
            throw new NotImplementedException("Unclear why this method exists in the DAL, unfinished");
        }



        public void InsertRolesInMessageView(MessageView messageView, List<Model.Config.Role> roles)
        {
            throw new NotImplementedException("Unclear why this method exists in the DAL, unfinished");
        }


        /// <summary>
        /// Example: an inbound message view maps to PermissionObjectTypes.InboundMessageView; any
        /// other config item type throws an exception whose message contains that type.
        /// </summary>
        private static PermissionObjectTypes GetPermissionViewType(MessageView messageView)
        {
            PermissionObjectTypes permissionView;

            switch (messageView.GetConfigItemType())
            {
                case ConfigItemTypes.InboundMessageView:
                    permissionView = PermissionObjectTypes.InboundMessageView;
                    break;

                case ConfigItemTypes.OutboundMessageView:
                    permissionView = PermissionObjectTypes.OutboundMessageView;
                    break;

                default:
                    throw new Exception(string.Format("Unexpected Message View Type: {0}", messageView.GetConfigItemType()));
            }

            return permissionView;
        }
    }
}
