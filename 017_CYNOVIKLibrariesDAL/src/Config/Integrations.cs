/*
 * Reads and writes integration records in SQL Server through Dapper, using two routes. Select and
 * Count build dynamic SQL from typed filter objects: CreateWhere turns the filters into a WHERE
 * clause, and BuildOrderByTerm checks the caller's ORDER BY text against a fixed column list
 * before it is placed in a ROW_NUMBER paging CTE. Every other read calls a stored procedure. Some
 * of those go through Query, which folds flat joined rows into integrations with their services,
 * transport contracts, message types and end points. Insert and Update run inside one
 * TransactionScope that writes the integration row and adjusts its service, contract, custom field
 * and metadata links, then read the saved integration back with SelectById.
 */
using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Log.Helpers;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Integrations : DataAccess
    {
        public Integrations(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        { }

        #region Query stuff

        /// <summary>
        /// Returns one page of integrations that match queryWhere, sorted by limitResult.OrderBy.
        /// The rows are mapped flat by RawQuery_Select, so services and contracts are not loaded
        /// here. Count with the same filters gives the matching total for paging.
        /// </summary>
        public List<Integration> Select(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            string selectClause = "I.[IntegrationId],I.[Name],I.[Description],I.[WebSite],I.[IsActive],I.[IsDeleted],I.[CreatedBy],I.[Created],I.[ChangedBy],I.[Changed],I.[Timestamp]";

            // The page is 1-based. With NumberOfItems 20 and Page 3, fromNumber is 20*2+1 = 41 and
            // toNumber is 40+20 = 60. Page 1 gives rows 1 to 20.
            int fromNumber = (limitResult.NumberOfItems * (limitResult.Page - 1)) + 1;
            int toNumber = (fromNumber - 1) + limitResult.NumberOfItems;

            DynamicParameters p = new DynamicParameters();
            StringBuilder sql = new StringBuilder();
            // The ORDER BY text is pasted into the SQL, so it only comes from GetOrderByClause,
            // which rebuilds it from whitelisted column names or throws ArgumentException.
            sql.AppendLine(@";WITH [PagedResult] AS (SELECT I.*, ROW_NUMBER() OVER (ORDER BY " + GetOrderByClause(limitResult.OrderBy) + @") AS [RowNumber]
FROM [Integrations] I");
            // The WHERE clause sits inside the CTE, so ROW_NUMBER counts only the rows that pass
            // the filters, and page bounds refer to filtered rows.
            CreateWhere(sql, p, queryWhere);
            sql.AppendLine(") SELECT");
            sql.AppendLine(selectClause);
            // BETWEEN includes both ends, which matches the 41 to 60 range worked out above.
            sql.AppendLine("FROM [PagedResult] I WHERE [RowNumber] BETWEEN @start AND @end");
            sql.AppendLine("ORDER BY [RowNumber]");
            p.Add("@start", fromNumber);
            p.Add("@end", toNumber);

            try
            {
                string result = sql.ToString();
                return RawQuery_Select(result, p);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Appends a WHERE clause to sql, ANDing together the conditions built from each filter
        /// type it knows. It adds LIKE values to p as parameters. Filter types it does not
        /// recognise are ignored, and an empty queryWhere still gets the IsDeleted condition.
        /// </summary>
        private static void CreateWhere(StringBuilder sql, DynamicParameters p, List<IQueryWhere> queryWhere)
        {
            List<string> where = new List<string>();
            bool includeDeleted = false;
            // Filters are grouped by runtime type, so each kind is handled in its own pass
            // whatever order the caller listed them in.
            IEnumerable<IGrouping<Type, IQueryWhere>> queryWhereGrouped = queryWhere.GroupBy(qw => qw.GetType());
            foreach (IGrouping<Type, IQueryWhere> queryWhereGroup in queryWhereGrouped)
            {
                foreach (IQueryWhere queryWhereItem in queryWhereGroup)
                {
                    if (queryWhereGroup.Key == typeof(IncludeDeletedWhere))
                    {
                        // If several IncludeDeletedWhere items are given, the one handled last
                        // decides.
                        includeDeleted = ((IncludeDeletedWhere)queryWhereItem).Value;
                    }

                    else if (queryWhereGroup.Key == typeof(ItemWhere))
                    {
                        ItemWhere itemWhere = (ItemWhere)queryWhereItem;
                        // A System-typed ItemWhere filters integrations by I.[SystemId], so it
                        // selects integrations under a system, not a system row.
                        if (itemWhere.Type == ConfigItemTypes.System)
                        {
                            where.Add(String.Format("I.[SystemId] = {0}", itemWhere.Id));
                        }
                        else if (itemWhere.Type == ConfigItemTypes.Integration)
                        {
                            if (itemWhere.Id.HasValue)
                            {
                                where.Add(String.Format("I.[IntegrationId] = {0}", itemWhere.Id));
                            }
                            // When Strings.Compare reports that Name and Description match, one
                            // search term is checked against either column with a single
                            // parameter. Otherwise each column gets its own LIKE, and the two are
                            // ANDed.
                            if (!string.IsNullOrEmpty(itemWhere.Name) &&
                                !string.IsNullOrEmpty(itemWhere.Description) &&
                                Strings.Compare(itemWhere.Name, itemWhere.Description))
                            {
                                where.Add(CreateLikeEscaped(p, "@filterIntegrationNameDescription", "(I.[Name] {0} OR I.[Description] {0})", itemWhere.Name));
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(itemWhere.Name))
                                {
                                    where.Add(CreateLikeEscaped(p, "@filterIntegrationName", "I.[Name] {0}", itemWhere.Name));
                                }
                                if (!string.IsNullOrEmpty(itemWhere.Description))
                                {
                                    where.Add(CreateLikeEscaped(p, "@filterIntegrationDescription", "I.[Description] {0}", itemWhere.Description));
                                }
                            }
                        }
                    }
                }

                // Runs once per type group, after the item loop. Only Integration-typed property
                // filters are used. Values for the same property are ORed, and different
                // properties are ANDed by the final join.
                if (queryWhereGroup.Key == typeof(IntItemPropertyWhere))
                {
                    IEnumerable<IGrouping<ConfigItemTypes, IntItemPropertyWhere>> intWhereGrouped = queryWhereGroup.ToList().Cast<IntItemPropertyWhere>().GroupBy(g => g.Type);
                    foreach (IGrouping<ConfigItemTypes, IntItemPropertyWhere> intWhereGroup in intWhereGrouped)
                    {
                        if (intWhereGroup.Key == ConfigItemTypes.Integration)
                        {
                            IEnumerable<IGrouping<string, IntItemPropertyWhere>> intItemPropWhereGrouped = intWhereGroup.ToList().GroupBy(g => g.PropertyName);
                            foreach (IGrouping<string, IntItemPropertyWhere> intItemPropWhereGroup in intItemPropWhereGrouped)
                            {
                                // Doubling "]" keeps the property name inside its bracketed
                                // identifier. For example, IsActive with values 0 and 1 becomes
                                // "I.[IsActive] = 0 OR I.[IsActive] = 1".
                                string unionWhere = intItemPropWhereGroup.Select(i => String.Format("I.[{0}] = {1}", i.PropertyName.Replace("]", "]]"), i.Value)).Aggregate((c, n) => c + " OR " + n);

                                // Several ORed terms are wrapped in parentheses because the outer
                                // join uses AND, which binds tighter than OR. A single term needs
                                // no parentheses.
                                if (intItemPropWhereGroup.Count() > 1)
                                    where.Add("(" + unionWhere + ")");
                                else
                                    where.Add(unionWhere);
                            }
                        }
                    }
                }
            }

            // Deleted rows are left out unless an IncludeDeletedWhere with true was given.
            if (!includeDeleted)
            {
                where.Add("I.[IsDeleted] = 0");
            }

            // The list is empty only when deleted rows are included and no other filter applied;
            // then no WHERE keyword is written.
            if (where.Count > 0)
            {
                sql.AppendLine("WHERE");
                sql.AppendLine(where.Aggregate((c, n) => c + " AND " + n));
            }
        }

        /// <summary>
        /// Turns value into a contains-match LIKE parameter and returns format with "{0}" replaced
        /// by the LIKE expression. format may use {0} more than once, so one parameter can serve
        /// both Name and Description.
        /// </summary>
        private static string CreateLikeEscaped(DynamicParameters p, string parameterName, string format, string value)
        {
            string safeValue = BaseLogDatabaseHelper.MakeStringSafeForTSql(value);
            // Backslash is escaped first so the backslashes added for %, _ and [ are not doubled
            // again. For example, 50%_a becomes 50\%\_a, and the stored parameter is %50\%\_a%.
            safeValue = safeValue.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");

            p.Add(parameterName, "%" + safeValue + "%");
            // ESCAPE '\' tells SQL Server to treat the escaped characters literally, so only the
            // surrounding % act as wildcards.
            string isLike = "LIKE " + parameterName + " ESCAPE '\\'";
            return String.Format(format, isLike);
        }

        /// <summary>
        /// Runs the built SQL as text with a 300-second command timeout and maps each row straight
        /// to an Integration, without the nested mapping of Query.
        /// </summary>
        private List<Integration> RawQuery_Select(string sql, DynamicParameters p)
        {
            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>(sql, p, commandTimeout: 5 * 60).ToList();
            }
        }

        /// <summary>
        /// The only column names allowed in ORDER BY. A match is emitted with the casing listed
        /// here, not the caller's.
        /// </summary>
        private static readonly string[] OrderableColumns = { "IntegrationId", "Name", "Description", "WebSite", "IsActive", "IsDeleted", "CreatedBy", "Created", "ChangedBy", "Changed", "Timestamp" };

        /// <summary>
        /// A blank orderBy sorts by I.[Name]. Otherwise each comma-separated term is rebuilt by
        /// BuildOrderByTerm, so one bad term makes the whole call throw.
        /// </summary>
        private string GetOrderByClause(string orderBy)
        {
            if (!String.IsNullOrWhiteSpace(orderBy))
                return String.Join(", ", orderBy.Split(',').Select(BuildOrderByTerm));

            return "I.[Name]";
        }

        /// <summary>
        /// Validates one ORDER BY term and rebuilds it from checked parts. For example, " i.[name]
        /// desc " becomes "i.[Name] DESC", and "Created" becomes "[Created]".
        /// </summary>
        private static string BuildOrderByTerm(string term)
        {
            string[] parts = term.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A term must be a column alone or a column plus a direction. An empty term (from
            // ",,") or one with extra words throws.
            if (parts.Length == 0 || parts.Length > 2)
                throw new ArgumentException("Invalid order by term: " + term);

            string direction = "";
            if (parts.Length == 2)
            {
                // Only ASC or DESC are accepted, in any case, and they are written out in upper
                // case.
                if (!parts[1].Equals("ASC", StringComparison.OrdinalIgnoreCase) && !parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Invalid order by direction: " + term);
                direction = " " + parts[1].ToUpperInvariant();
            }

            string column = parts[0];
            string alias = "";
            // An optional alias before the first dot is kept only if it is non-empty and made of
            // letters, digits or underscores.
            int dot = column.IndexOf('.');
            if (dot >= 0)
            {
                alias = column.Substring(0, dot);
                column = column.Substring(dot + 1);
                if (alias.Length == 0 || !alias.All(c => Char.IsLetterOrDigit(c) || c == '_'))
                    throw new ArgumentException("Invalid order by alias: " + term);
                alias += ".";
            }

            // Surrounding brackets are removed before the lookup, so "[Name]" and "Name" match the
            // same entry.
            column = column.TrimStart('[').TrimEnd(']');
            string match = OrderableColumns.FirstOrDefault(c => c.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ArgumentException("Invalid order by column: " + term);

            return alias + "[" + match + "]" + direction;
        }

        /// <summary>
        /// Counts integrations with the same CreateWhere clause that Select uses, so the total
        /// matches the filtered rows that Select pages through.
        /// </summary>
        public int Count(List<IQueryWhere> queryWhere)
        {
            DynamicParameters p = new DynamicParameters();
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT COUNT(1) FROM [Integrations] I");
            CreateWhere(sql, p, queryWhere);

            try
            {
                string result = sql.ToString();
                return CountRawQuery(result, p);
            }
            catch
            {
                throw;
            }
        }

        #endregion Query stuff

        /// <summary>
        /// Runs the same procedure as the paged overload but sends no paging, filter or order
        /// parameters, and assembles the nested graph through Query.
        /// </summary>
        public List<Integration> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_Integrations_SelectAll");
        }

        /// <summary>
        /// filter and orderBy are sent only when the caller gives them. A whitespace-only filter is
        /// still sent, because filter is checked with IsNullOrEmpty, while orderBy uses
        /// IsNullOrWhiteSpace.
        /// </summary>
        public List<Integration> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Integrations_SelectAll");
        }
        /// <summary>
        /// Maps rows directly, without Query, so the returned integrations have no services
        /// attached by this class.
        /// </summary>
        public List<Integration> SelectLightInMonitorViewsByRoles(List<int> roleIds, bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            // The role ids travel as a table parameter named roleIds, built by
            // IdArrayTableType.AddIdTable.
            IdArrayTableType.AddIdTable(p, roleIds, "roleIds");
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>("cnfg_Integrations_SelectLightInMonitorViewsByRoles", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }


        /// <summary>
        /// Returns one IntegrationMonitorStatus per row the procedure yields for the given roles.
        /// </summary>
        public List<IntegrationMonitorStatus> SelectStatusByRoles(List<int> roleIds)
        {
            DynamicParameters p = new DynamicParameters();
            IdArrayTableType.AddIdTable(p, roleIds, "roleIds");

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<IntegrationMonitorStatus>("cnfg_Integrations_MonitorViews_Status_SelectByRoles", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Counterpart of the paged SelectAll. It gets the same includeDeleted and optional filter,
        /// so the total lines up with its pages.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_Integrations_CountAll");
        }

        /// <summary>
        /// Counterpart of SelectLightInMonitorViewsByRoles, taking the same roles, includeDeleted
        /// flag and optional filter.
        /// </summary>
        public int CountInMonitorViewsByRoles(List<int> roleIds, bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            IdArrayTableType.AddIdTable(p, roleIds, "roleIds");
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_Integrations_CountInMonitorViewsByRoles");
        }

        /// <summary>
        /// Goes through Query, so each integration comes back with services, transport contracts,
        /// message types and end points attached.
        /// </summary>
        public List<Integration> SelectByMessageViewId(int messageViewId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_Integrations_SelectByMessageViewId");
        }

        /// <summary>
        /// Insert (Integration)
        /// Use for Unit Testing purposes only
        /// </summary>
        [Obsolete]
        public Integration Insert(Integration integration)
        {
            // Generates a sequential correlation id and hands off to the main Insert.
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            return Insert(integration, correlationId);
        }

        /// <summary>
        /// Insert (Integration)
        /// </summary>
        public Integration Insert(Integration integration, Guid correlationId)
        {
            // Inserts the integration and its links as one unit. The returned object is read back
            // from the database, not the one passed in.
            CustomFields customFieldsDAL = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatasDAL = new CustomMetaDatas(connectionString, currentUser);
            DynamicParameters p = CreateDefaultInsertUpdateParameters(integration, correlationId);
            Integration result;

            // Every step inside shares this ambient transaction. If anything throws before
            // Complete, disposing the scope rolls all of them back.
            using (TransactionScope transaction = new TransactionScope(TransactionScopeOption.Required))
            {
                result = Query(p, "cnfg_Integrations_Insert").Single();
                // The new key is copied onto the caller's object because the link helpers below
                // read integration.IntegrationId.
                integration.IntegrationId = result.IntegrationId;

                // Passing null as the old list makes every service and contract on the integration
                // count as new, so each gets a link row.
                InsertServicesInIntegration(integration, null, correlationId);
                InsertContractsInIntegration(integration, null, correlationId);
                customFieldsDAL.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(integration, null, correlationId);
                customMetaDatasDAL.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(integration, null, correlationId);

                transaction.Complete();
            }

            // Runs after the scope is disposed, so it reads the committed row together with its
            // joined children.
            return SelectById(result.IntegrationId.Value);
        }

        /// <summary>
        /// Update (Integration)
        /// Use for Unit Testing purposes only
        /// </summary>
        [Obsolete]
        public Integration Update(Integration integration)
        {
            // Generates a sequential correlation id and hands off to the main Update.
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            return Update(integration, correlationId);
        }

        /// <summary>
        /// Update (Integration)
        /// </summary>
        public Integration Update(Integration integration, Guid correlationId)
        {
            // Brings the row and its links in line with the given object. Links no longer present
            // are deleted first, the integration row is updated, then links that are new are
            // inserted. All of this runs in one transaction.
            Services servicesDAL = new Services(connectionString, currentUser);
            Contracts contractsDAL = new Contracts(connectionString, currentUser);
            CustomFields customFieldsDAL = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatasDAL = new CustomMetaDatas(connectionString, currentUser);
            DynamicParameters p = CreateDefaultInsertUpdateParameters(integration, correlationId);
            p.Add("@isActive", integration.IsActive);
            p.Add("@isDeleted", integration.IsDeleted);
            p.Add("@integrationId", integration.IntegrationId);


            using (TransactionScope transaction = new TransactionScope(TransactionScopeOption.Required))
            {
                // The current state is read inside the transaction before anything changes. The
                // same lists then decide both what to delete and what to leave alone.
                List<Service> oldServices = servicesDAL.SelectByIntegrationId(integration.IntegrationId.Value, true);
                List<Contract> oldContracts = contractsDAL.SelectLightByIntegrationId(integration.IntegrationId.Value);
                List<CustomField> customFieldsForIRepositoryItem = customFieldsDAL.SelectByIntegrationId(integration.IntegrationId.Value);
                List<CustomMetaData> customMetaDataForIRepositoryItem = customMetaDatasDAL.SelectByIntegrationId(integration.IntegrationId.Value);

                DeleteServicesInIntegration(integration, oldServices, correlationId);
                DeleteContractsInIntegration(integration, oldContracts, correlationId);
                customFieldsDAL.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(integration, customFieldsForIRepositoryItem, correlationId);
                customMetaDatasDAL.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(integration, customMetaDataForIRepositoryItem, correlationId);

                // Single throws if the procedure returns no row or more than one, which aborts the
                // scope and rolls back the deletes already made.
                Query(p, "cnfg_Integrations_Update").Single();

                // With old services {1,2} and new {2,3}, service 1 was unlinked above, service 3
                // is linked here, and service 2 is not touched.
                InsertServicesInIntegration(integration, oldServices, correlationId);
                InsertContractsInIntegration(integration, oldContracts, correlationId);
                customFieldsDAL.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(integration, customFieldsForIRepositoryItem, correlationId);
                customMetaDatasDAL.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(integration, customMetaDataForIRepositoryItem, correlationId);

                transaction.Complete();
            }

            // Reads back the saved integration after the transaction has committed.
            return SelectById(integration.IntegrationId.Value);
        }

        /// <summary>
        /// Private Helper for Insert and Update (Integration)
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(Integration integration, Guid correlationId)
        {
            // The fields shared by insert and update. Update adds @isActive, @isDeleted and
            // @integrationId on top of these.
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@name", integration.Name);
            parameters.Add("@description", integration.Description);
            parameters.Add("@webSite", integration.WebSite);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);
            return parameters;
        }

        /// <summary>
        /// Select By Key (Integration)
        /// </summary>
        [Obsolete("Use SelectById", error: true)]
        public Integration SelectByKey(int? integrationId)
        {
            // Fails at compile time for any caller. If it were reached, a null integrationId would
            // throw InvalidOperationException.
            return SelectById(integrationId.Value);
        }

        /// <summary>
        /// Select By Id (Integration)
        /// </summary>
        public Integration SelectById(int integrationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);

            // Returns null when no row matches. When the procedure returns joined rows, Query has
            // already merged them into one integration.
            return Query(p, "cnfg_Integrations_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Select By Name (Integration)
        /// </summary>
        public Integration SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationName", name);

            // Returns null when no integration has this name. Otherwise it returns the first one
            // assembled by Query.
            return Query(p, "cnfg_Integrations_SelectByName").FirstOrDefault();
        }

        /// <summary>
        /// Delete (Integration)
        /// </summary>
        public void Delete(Integration integration, Guid correlationId)
        {
            // Passes only the key, user and correlation id. What happens to the row and its links
            // is decided by the procedure.
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integration.IntegrationId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_Integrations_Delete");
        }

        /// <summary>
        /// Restore (Integration)
        /// </summary>
        public void Restore(Integration integration, Guid correlationId)
        {
            // Sends the same parameters as Delete to the restore procedure.
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integration.IntegrationId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_Integrations_Restore");
        }

        /// <summary>
        /// Helper Delete Records (Integration)
        /// </summary>
        private void DeleteServicesInIntegration(Integration integration, List<Service> oldServices, Guid correlationId)
        {
            // Deletes the link rows for old services whose ids are missing from
            // integration.Services.
            List<Service> deletedServices;
            if (integration.Services != null)
            {
                // Except matches by ServiceId through Service_Id_Comparer and also drops
                // duplicates, so each removed service is unlinked once.
                deletedServices = oldServices.Except(integration.Services, new Service_Id_Comparer()).ToList();
            }
            else
            {
                // A null Services list means the integration keeps no services, so every old link
                // is removed.
                deletedServices = oldServices;
            }

            foreach (Service s in deletedServices)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@integrationId", integration.IntegrationId.Value);
                p.Add("@serviceId", s.ServiceId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ServicesInIntegrations_Delete");
            }
        }

        /// <summary>
        /// Helper Insert Records (Integration)
        /// </summary>
        private void InsertServicesInIntegration(Integration integration, List<Service> oldServices, Guid correlationId)
        {
            // Adds link rows for services that are not among oldServices. A null or empty Services
            // list adds nothing, and removals are handled by DeleteServicesInIntegration.
            if (integration.Services == null || integration.Services.Count == 0)
                return;

            if (oldServices == null)
                oldServices = new List<Service>();

            foreach (Service s in integration.Services)
            {
                // Matching by id means a service already linked is skipped, even if the caller
                // passed a different object for it.
                if (!oldServices.Contains(s, new Service_Id_Comparer()))
                {
                    DynamicParameters p = new DynamicParameters();
                    p.Add("@integrationId", integration.IntegrationId);
                    p.Add("@serviceId", s.ServiceId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ServicesInIntegrations_Insert");
                }
            }
        }
        /// <summary>
        /// Helper Delete Records (Integration)
        /// </summary>
        private void DeleteContractsInIntegration(Integration integration, List<Contract> oldContracts, Guid correlationId)
        {
            // Same rule as DeleteServicesInIntegration, applied to contracts matched by
            // ContractId.
            List<Contract> deletedContracts;
            if (integration.Contracts != null)
            {
                deletedContracts = oldContracts.Except(integration.Contracts, new Contract_Id_Comparer()).ToList();
            }
            else
            {
                deletedContracts = oldContracts;
            }

            foreach (Contract s in deletedContracts)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@integrationId", integration.IntegrationId.Value);
                p.Add("@contractId", s.ContractId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ContractsInIntegrations_Delete");
            }
        }

        /// <summary>
        /// Helper Insert Records (Integration)
        /// </summary>
        private void InsertContractsInIntegration(Integration integration, List<Contract> oldContracts, Guid correlationId)
        {
            // Same rule as InsertServicesInIntegration, applied to contracts. A null oldContracts,
            // as in Insert, links every contract given.
            if (integration.Contracts == null || integration.Contracts.Count == 0)
                return;

            if (oldContracts == null)
                oldContracts = new List<Contract>();

            foreach (Contract s in integration.Contracts)
            {
                if (!oldContracts.Contains(s, new Contract_Id_Comparer()))
                {
                    DynamicParameters p = new DynamicParameters();
                    p.Add("@integrationId", integration.IntegrationId);
                    p.Add("@contractId", s.ContractId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ContractsInIntegrations_Insert");
                }
            }
        }

        /// <summary>
        /// SingleOrDefault returns null when the roles do not reach the integration, and throws if
        /// the procedure returns more than one row.
        /// </summary>
        public Integration SelectLightByIntegrationIdAndRolesInMonitorViews(int integrationId, List<int> roleIds)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);
            IdArrayTableType.AddIdTable(p, roleIds, "roleIds");

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>("cnfg_Integrations_SelectLightByIntegrationIdAndRolesInMonitorViews", p, commandType: CommandType.StoredProcedure).SingleOrDefault();
            }
        }

        /// <summary>
        /// Maps rows directly from the "Light" procedure, without Query, so no service or contract
        /// graph is built.
        /// </summary>
        public List<Integration> SelectByServiceId(int serviceId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            p.Add("@includeDeleted", includeDeleted);

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>("cnfg_Integrations_SelectLightByServiceId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Maps rows directly, like SelectByServiceId, so no service or contract graph is built.
        /// </summary>
        public List<Integration> SelectByContractId(int contractId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@contractId", contractId);
            p.Add("@includeDeleted", includeDeleted);

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>("cnfg_Integrations_SelectLightByContractId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Paged variant that goes through Query, so the nested children are assembled.
        /// </summary>
        public List<Integration> SelectByServiceId(int serviceId, bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Integrations_SelectByServiceId");
        }

        /// <summary>
        /// Total for the paged SelectByServiceId, using the same service, includeDeleted flag and
        /// filter.
        /// </summary>
        public int CountByServiceId(int serviceId, bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_Integrations_CountByServiceId");
        }

        public List<Integration> SelectBySystemId(int systemId, bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", systemId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@light", false);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Integrations_SelectBySystemId");
        }

        public List<Integration> SelectLightBySystemId(int systemId, bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", systemId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@light", true);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            using (SqlConnection conn = GetSqlConnection())
            {
                return conn.Query<Integration>("cnfg_Integrations_SelectBySystemId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Total for the SelectBySystemId pair, using the same system, includeDeleted flag and
        /// filter.
        /// </summary>
        public int CountBySystemId(int systemId, bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@systemId", systemId);
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_Integrations_CountBySystemId");
        }




        /// <summary>
        /// A generic query runner
        /// </summary>
        private List<Integration> Query(DynamicParameters p, string procedureName)
        {
            // Runs a procedure whose rows each join one integration with at most one service,
            // system, transport contract, message type and end point, and folds them into a graph.
            // It merges only consecutive rows, so the procedure must return rows grouped by
            // integration, then service, then transport contract.
            Integration current = null;
            Service currentService = null;
            TransportContract currentTransportContract = null;
            List<Integration> integrations = new List<Integration>();
            using (SqlConnection conn = GetSqlConnection())
            {
                // splitOn names the first column of each following object. A row's columns from
                // ServiceId onward fill the Service, from SystemId the System, and so on up to
                // EndPoint.
                conn.Query<Integration, CYNOVIK.Libraries.Model.Config.Service, CYNOVIK.Libraries.Model.Config.System, TransportContract, MessageType, EndPoint, Integration>(
                    procedureName,
                    (i, s, sy, tc, mt, e) =>
                    {
                        // A new integration starts when the id differs from the previous row's.
                        // Because only the last one is compared, an id that reappears later
                        // becomes a second entry.
                        if (current == null || current.IntegrationId != i.IntegrationId)
                        {
                            i.Services = new List<Service>();
                            integrations.Add(i);
                            current = i;
                            currentService = null;
                        }
                        // A null service means the row has no service. A new ServiceId starts a
                        // new service under the current integration and takes the row's System.
                        if (s != null && (currentService == null || currentService.ServiceId != s.ServiceId))
                        {
                            s.TransportContracts = new List<TransportContract>();
                            s.System = sy;
                            currentService = s;
                            current.Services.Add(currentService);
                            currentTransportContract = null;
                        }
                        // A new TransportContractId starts a contract under the current service,
                        // with empty message type and end point lists.
                        if (tc != null && (currentTransportContract == null || currentTransportContract.TransportContractId != tc.TransportContractId))
                        {
                            tc.MessageTypes = new List<MessageType>();
                            tc.EndPoints = new List<EndPoint>();
                            currentTransportContract = tc;
                            currentService.TransportContracts.Add(currentTransportContract);
                        }
                        // Message types and end points repeat across rows when both are joined, so
                        // they are added only if their id is not already in the current contract.
                        if (mt != null && !currentTransportContract.MessageTypes.Any(mtype => mtype.MessageTypeId == mt.MessageTypeId))
                        {
                            currentTransportContract.MessageTypes.Add(mt);
                        }
                        if (e != null && !currentTransportContract.EndPoints.Any(epoint => epoint.EndPointId == e.EndPointId))
                        {
                            currentTransportContract.EndPoints.Add(e);
                        }
                        // Dapper's own result list is ignored. The method returns the integrations
                        // list collected in the closure instead.
                        return current;
                    },
                    p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "ServiceId,SystemId,TransportContractId,MessageTypeId,EndPointId");
                return integrations;
            }
        }


    }
}
