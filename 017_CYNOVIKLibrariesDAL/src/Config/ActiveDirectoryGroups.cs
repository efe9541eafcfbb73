/*
 * Reads and writes Active Directory group records and their links to roles through SQL Server
 * stored procedures. All group reads go through the private Query helper, which uses Dapper
 * multi-mapping to fold joined group and role rows into one group object per group, each with a
 * Roles collection. Insert and Update write the group and then its role links inside one
 * TransactionScope, passing the same sequential correlation id to each procedure. Both then
 * re-read the group with SelectById, so the caller gets the stored state rather than its own
 * input.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Transactions;
using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class ActiveDirectoryGroups : DataAccess
    {
        public ActiveDirectoryGroups(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        public List<ActiveDirectoryGroup> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_ActiveDirectoryGroups_SelectAll", p);
        }

        /// <summary>
        /// Calls the same procedure as the unpaged overload. The filter is left out only when null
        /// or empty, but orderBy is also left out when it is only whitespace, so a filter of "  "
        /// is still sent.
        /// </summary>
        public List<ActiveDirectoryGroup> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
           
            return Query("cnfg_ActiveDirectoryGroups_SelectAll", p);
        }

        public int CountAll(bool includeDeleted, string filter)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_ActiveDirectoryGroups_CountAll");
        }

        public List<ActiveDirectoryGroup> SelectByRoleId(int roleId, bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@roleId", roleId);
            p.Add("@includeDeleted", includeDeleted);      

            return Query("cnfg_ActiveDirectoryGroups_SelectByRoleId", p);
        }

        public virtual ActiveDirectoryGroup Insert(ActiveDirectoryGroup activeDirectoryGroup)
        {
            // This one id goes to the group insert and to every role-link insert, so all rows
            // written by this call carry the same correlation id.
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            
            var p = new DynamicParameters();
            p.Add("@domain", activeDirectoryGroup.DomainName);
            p.Add("@name", activeDirectoryGroup.GroupName);
            p.Add("@description", activeDirectoryGroup.Description);            
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            
            ActiveDirectoryGroup newItem;
            using (var con = GetSqlConnection())
            {
                // A scope that is disposed without Complete rolls back, so if any link insert
                // throws, the group insert is undone as well.
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    // First throws if the procedure returns no row. Query gives the new item an
                    // empty Roles collection, so the caller's roles are copied onto it before the
                    // links are written.
                    newItem = Query("cnfg_ActiveDirectoryGroups_Insert", p).First();
                    newItem.Roles = activeDirectoryGroup.Roles;
                    // With null old roles, every role in the list is inserted as a new link.
                    InsertOrUpdateRolesInActiveDirectoryGroup(newItem, null, correlationId);
                    tran.Complete();
                }
            }
            return SelectById(newItem.ActiveDirectoryGroupId.Value);
        }

        public virtual ActiveDirectoryGroup Update(ActiveDirectoryGroup activeDirectoryGroup)
        {
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            
            var p = new DynamicParameters();
            p.Add("@activeDirectoryGroupId", activeDirectoryGroup.ActiveDirectoryGroupId.Value);
            p.Add("@domain", activeDirectoryGroup.DomainName);
            p.Add("@name", activeDirectoryGroup.GroupName);
            p.Add("@description", activeDirectoryGroup.Description);
            // IsActive and IsDeleted are read through the ConfigActiveDeletedItem and
            // ConfigDeletedItem types of the object.
            p.Add("@isActive", ((ConfigActiveDeletedItem)activeDirectoryGroup).IsActive);
            p.Add("@isDeleted", ((ConfigDeletedItem)activeDirectoryGroup).IsDeleted);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            
            using (var tran = new TransactionScope(TransactionScopeOption.Required))
            {
                // The returned row is not used; the method only needs the call to run.
                Query("cnfg_ActiveDirectoryGroups_Update", p).SingleOrDefault();
                var roleService = new Roles(connectionString, currentUser);
                // Deleted links are included, so roles that are already linked are not inserted a
                // second time. Delete runs before insert: old {1,2} and new {2,3} deletes link 1,
                // inserts link 3 and leaves 2 alone.
                var oldRoles = roleService.SelectByActiveDirectoryGroupId(activeDirectoryGroup.ActiveDirectoryGroupId.Value, true).ToList();
                DeleteRolesInActiveDirectoryGroup(activeDirectoryGroup, oldRoles, correlationId);
                InsertOrUpdateRolesInActiveDirectoryGroup(activeDirectoryGroup, oldRoles, correlationId);
                tran.Complete();
            }

            return SelectById(activeDirectoryGroup.ActiveDirectoryGroupId.Value);
        }
      
        /// <summary>
        /// Role_Id_Comparer decides which old roles are still wanted. A null Roles list means every
        /// old link is deleted, while an empty list gives the same result through Except.
        /// </summary>
        private void DeleteRolesInActiveDirectoryGroup(ActiveDirectoryGroup activeDirectoryGroup, List<Role> oldRoles, Guid correlationId)
        {
            List<Role> removedItems;
            if (activeDirectoryGroup.Roles != null)
            {
                removedItems = oldRoles.Except(activeDirectoryGroup.Roles, new Role_Id_Comparer()).ToList();

            }
            else
            {
                removedItems = oldRoles;
            }
            foreach (var removedItem in removedItems)
            {
                var p = new DynamicParameters();
                p.Add("@activeDirectoryGroupId", activeDirectoryGroup.ActiveDirectoryGroupId.Value);
                p.Add("@roleId", removedItem.RoleId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                Execute(p, "cnfg_ActiveDirectoryGroupsInRoles_Delete");
            }
        }
        private void InsertOrUpdateRolesInActiveDirectoryGroup(ActiveDirectoryGroup activeDirectoryGroup, List<Role> oldRoles,Guid correlationId)
        {
            // Null or empty Roles means nothing is inserted. Removing links is left to
            // DeleteRolesInActiveDirectoryGroup.
            if (activeDirectoryGroup.Roles == null || activeDirectoryGroup.Roles.Count == 0)
            {
                return;
            }
            if (oldRoles == null)
            {
                oldRoles = new List<Role>();
            }
            foreach (var item in activeDirectoryGroup.Roles)
            {
                // A role counts as already linked when Role_Id_Comparer matches it with an entry
                // in oldRoles.
                if (!oldRoles.Contains(item, new Role_Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    p.Add("@roleId", item.RoleId);
                    p.Add("@activeDirectoryGroupId", activeDirectoryGroup.ActiveDirectoryGroupId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ActiveDirectoryGroupsInRoles_Insert");
                }
            }
        }

        /// <summary>
        /// With the error flag set to true, any call to this method fails to compile.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public virtual ActiveDirectoryGroup SelectByKey(int? activeDirectoryGroupId)
        {
            // Throws InvalidOperationException when the id is null.
            return SelectById(activeDirectoryGroupId.Value);
        }

        public ActiveDirectoryGroup SelectById(int activeDirectoryGroupId)
        {
            // This instance is always replaced by the query result on the next assignment.
            ActiveDirectoryGroup activeDirectoryGroup = new ActiveDirectoryGroup();
            var p = new DynamicParameters();
            p.Add("@activeDirectoryGroupId", activeDirectoryGroupId);

            activeDirectoryGroup = Query("cnfg_ActiveDirectoryGroups_SelectByKey", p).FirstOrDefault();
            // Builds the display name as domain backslash name, for example "CORP" and "Admins"
            // give "CORP\Admins". FirstOrDefault returns null for an unknown id, and null is
            // returned in that case.
            if (activeDirectoryGroup != null)
            {
                activeDirectoryGroup.DomainGroupName = activeDirectoryGroup.Domain + @"\" + activeDirectoryGroup.Name;
            }
            return activeDirectoryGroup;
        }

        public virtual ActiveDirectoryGroup SelectByFullName(string groupName, string domain)
        {
            var p = new DynamicParameters();
            p.Add("@name", groupName);
            p.Add("@domain", domain);

            // Unlike SelectById, this leaves DomainGroupName unset on the returned group.
            return Query("cnfg_ActiveDirectoryGroups_SelectByDomainAndName", p).FirstOrDefault();
        }


        /// <summary>
        /// Only the id and the current user are sent. No correlation id is passed here, and the
        /// procedure decides what the delete does to the record and its role links.
        /// </summary>
        public virtual void Delete(ActiveDirectoryGroup activeDirectoryGroup)
        {
            SqlParameter arg_ActiveDirectoryGroupId_1 = new SqlParameter("@activeDirectoryGroupId", SqlDbType.Int);
            SqlParameter arg_DomainUser_1 = new SqlParameter("@domainUser", SqlDbType.VarChar);

            arg_ActiveDirectoryGroupId_1.Value = activeDirectoryGroup.ActiveDirectoryGroupId;
            arg_DomainUser_1.Value = currentUser;

            using (var con = GetSqlConnection())
            {
                using (var cmd = GetSqlCommand(con, "cnfg_ActiveDirectoryGroups_Delete", new List<SqlParameter>() { arg_ActiveDirectoryGroupId_1, arg_DomainUser_1 }))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Each row holds one group's columns followed by one role's columns, starting at RoleId.
        /// For rows (G1,R1), (G1,R2) and (G2,null), the result is G1 with roles R1 and R2, and G2
        /// with no roles.
        /// </summary>
        private List<ActiveDirectoryGroup> Query(string procedureName, DynamicParameters p)
        {
            var lookup = new List<ActiveDirectoryGroup>();
            ActiveDirectoryGroup currentActiveDirectoryGroup = null;

            using (var con = GetSqlConnection())
            {
                con.Query<ActiveDirectoryGroup, Role, ActiveDirectoryGroup>(
                    procedureName,
                    (adg, r) =>
                    {
                        // A group is compared only with the one before it, so rows for the same
                        // group must come in one run. If they are split, the group appears twice
                        // in the result.
                        if (currentActiveDirectoryGroup == null || currentActiveDirectoryGroup.ActiveDirectoryGroupId != adg.ActiveDirectoryGroupId)
                        {
                            adg.Roles = new Collection<Role>();
                            lookup.Add(adg);
                            currentActiveDirectoryGroup = adg;
                        }

                        // Dapper gives a null role when the row's RoleId is null, so a group with
                        // no roles ends up with an empty collection.
                        if (r != null)
                        {
                            currentActiveDirectoryGroup.Roles.Add(r);
                        }

                        // The list Dapper builds from these return values is discarded; the result
                        // is the lookup list filled above.
                        return currentActiveDirectoryGroup;
                    },
                    p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "RoleId");
            }
            return lookup;
        }
    }
}
