/*
 * Reads and writes custom metadata field definitions and their values through stored procedures
 * called with Dapper. Every read goes through the private Query, which folds joined
 * field-and-value rows into one CustomMetaData per field id, each carrying its CustomValues list.
 * Insert and Update run the field procedure and then value upkeep through a CustomValues helper,
 * all inside one TransactionScope, and then re-read the row by id once the scope has closed. The
 * internal WithoutTransaction methods sync the links between a repository item and its custom
 * values by comparing new and old lists by id. They open no scope of their own, so their steps are
 * atomic only under a caller's ambient transaction.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using Dapper;
    using global::CYNOVIK.Libraries.DAL.Base;
    using global::CYNOVIK.Libraries.Model.Config;
    using global::CYNOVIK.Libraries.Model.Config.Comparers;
    using global::CYNOVIK.Libraries.Model.Config.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Transactions;

    /// <summary>
    /// The connection string, the current user, GetSqlConnection, Execute and Count all come from
    /// the DataAccess base. Each CustomValues helper built here gets the same connection string and
    /// user.
    /// </summary>
    public class CustomMetaDatas : DataAccess
    {
        public CustomMetaDatas(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        #region Database Actions

        /// <summary>
        /// Optional arguments are added only when set. A null type, an empty filter or a blank
        /// orderBy is left out of the call entirely rather than sent as null. The filter check uses
        /// IsNullOrEmpty, so a filter of spaces is still sent, while an orderBy of spaces is
        /// dropped. The paging values are passed through unchecked.
        /// </summary>
        public List<CustomMetaData> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", CustomMetaDataType? customMetaDataType = null, string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (customMetaDataType != null)
            {
                // The enum is cast to its integer value for the procedure.
                p.Add("@customMetaDataType", (int)customMetaDataType);
            }

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_CustomMetaDatas_SelectAll");
        }

        public List<CustomMetaData> SelectCustomMetaDatasForRepositoryTypes(CustomMetaDataRepositoryTypes repositoryTypes)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@repositoryTypes", (int)repositoryTypes);
            // The values already attached by the join stay in place for every field type except
            // the one handled in the loop below.
            List<CustomMetaData> customMetaDatas = Query(p, "cnfg_CustomMetaDatas_SelectForRepositoryTypes");

            CustomValues customValues = new CustomValues(connectionString, currentUser);
            // Only DefaultTableMultipleValue fields have their CustomValues replaced by a separate
            // lookup. Reading .Value on the id throws InvalidOperationException if a returned row
            // has a null id.
            foreach (CustomMetaData customMetaData in customMetaDatas.Where(cmd => cmd.DataType == CustomMetaDataType.DefaultTableMultipleValue))
            {
                customMetaData.CustomValues = customValues.SelectDefaultTableValueByCustomMetaDataId(customMetaData.CustomMetaDataId.Value);
            }
            return customMetaDatas;
        }

        public List<CustomMetaData> SelectByIntegrationId(int integrationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);

            return Query(p, "cnfg_CustomMetaDatasInIntegrations_SelectByIntegrationId");
        }

        public List<CustomMetaData> SelectForIntegrations()
        {
            DynamicParameters p = new DynamicParameters();

            return Query(p, "cnfg_CustomMetaDatas_SelectForIntegrations");
        }

        /// <summary>
        /// Runs a single procedure under a Required scope, so it joins a caller's ambient
        /// transaction if there is one and creates one otherwise. Without Complete, disposing the
        /// scope rolls the work back.
        /// </summary>
        public void Restore(CustomMetaData customMetaData)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaData.CustomMetaDataId);
            p.Add("@domainUser", currentUser);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                Execute(p, "cnfg_CustomMetaDatas_Restore");

                ts.Complete();
            }
        }

        public List<CustomMetaData> SelectByServiceId(int serviceId)
        {
            var p = new DynamicParameters();
            p.Add("@serviceId", serviceId);

            return Query(p, "cnfg_CustomMetaDatasInServices_SelectByServiceId");
        }

        public List<CustomMetaData> SelectByContractId(int contractId)
        {
            var p = new DynamicParameters();
            p.Add("@contractId", contractId);

            return Query(p, "cnfg_CustomMetaDatasInContracts_SelectByContractId");
        }

        public List<CustomMetaData> SelectBySystemId(int systemId)
        {
            var p = new DynamicParameters();
            p.Add("@systemId", systemId);

            return Query(p, "cnfg_CustomMetaDatasInSystems_SelectBySystemId");
        }

        public List<CustomMetaData> SelectByEndPointId(int endPointId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointId", endPointId);

            return Query(p, "cnfg_CustomMetaDatasInEndPoints_SelectByEndPointId");
        }

        public List<CustomMetaData> SelectByMessageTypeId(int messageTypeId)
        {
            var p = new DynamicParameters();
            p.Add("@messageTypeId", messageTypeId);

            return Query(p, "cnfg_CustomMetaDatasInMessageTypes_SelectByMessageTypeId");
        }

        /// <summary>
        /// The new field and its values are written in one scope, so a failure in value upkeep also
        /// undoes the field insert.
        /// </summary>
        public CustomMetaData Insert(CustomMetaData customMetaData, Guid correlationId)
        {
            CustomValues customValues = new CustomValues(connectionString, currentUser);

            var p = CreateDefaultParameters(customMetaData, correlationId);

            CustomMetaData retVal;
            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless the procedure's rows fold into exactly one field in Query,
                // so zero or several inserted fields abort the scope.
                retVal = Query(p, "cnfg_CustomMetaDatas_Insert").Single();
                // The generated id is copied onto the caller's object so the CustomValues helper
                // can link the values to the new field.
                customMetaData.CustomMetaDataId = retVal.CustomMetaDataId.Value;

                customValues.WithoutTransaction_InsertOrUpdateCustomValuesForCustomMetaDataStatic(customMetaData, correlationId);

                ts.Complete();
            }

            // The re-read happens after the scope is disposed, so it sees committed data.
            // SelectById returns null if the row cannot be found.
            return SelectById(retVal.CustomMetaDataId.Value);
        }

        /// <summary>
        /// The type goes in as the enum itself, where SelectAll casts it to int. Dapper sends enum
        /// values as their underlying number. As in SelectAll, an empty filter is left out.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", CustomMetaDataType? customMetaDataType = null)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (customMetaDataType != null)
            {
                p.Add("@customMetaDataType", customMetaDataType);
            }

            return Count(p, "cnfg_CustomMetaDatas_CountAll");
        }

        /// <summary>
        /// Same pattern as Restore: one procedure, the id and the current user, committed only if
        /// Complete is reached.
        /// </summary>
        public void Delete(CustomMetaData customMetaData)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaData.CustomMetaDataId);
            p.Add("@domainUser", currentUser);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                Execute(p, "cnfg_CustomMetaDatas_Delete");

                ts.Complete();
            }
        }

        /// <summary>
        /// Extends the shared parameters with the id and the deleted and active flags that Insert
        /// does not send.
        /// </summary>
        public CustomMetaData Update(CustomMetaData customMetaData, Guid correlationId)
        {
            CustomValues customValues = new CustomValues(connectionString, currentUser);

            var p = CreateDefaultParameters(customMetaData, correlationId);
            p.Add("@customMetaDataId", customMetaData.CustomMetaDataId);
            p.Add("@isDeleted", customMetaData.IsDeleted);
            p.Add("@isActive", customMetaData.IsActive);

            CustomMetaData retVal;
            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // As in Insert, Single requires exactly one folded field back from the update.
                retVal = Query(p, "cnfg_CustomMetaDatas_Update").Single();

                // Delete custom values
                customValues.WithoutTransaction_DeleteCustomValuesForCustomMetaDataStatic(customMetaData, correlationId);

                // Then save custom values
                customValues.WithoutTransaction_InsertOrUpdateCustomValuesForCustomMetaDataStatic(customMetaData, correlationId);

                ts.Complete();
            }

            // Like Insert, this returns a fresh read taken after commit rather than the object
            // passed in.
            return SelectById(retVal.CustomMetaDataId.Value);
        }

        /// <summary>
        /// FirstOrDefault gives null when no field has this id. The returned field carries the
        /// values folded in by Query.
        /// </summary>
        public CustomMetaData SelectById(int key)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", key);

            return Query(p, "cnfg_CustomMetaDatas_SelectById").FirstOrDefault();
        }

        /// <summary>
        /// Returns null when no row matches. If several fields fold out of the result, the first
        /// one is taken.
        /// </summary>
        public CustomMetaData SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);

            return Query(p, "cnfg_CustomMetaDatas_SelectByName").FirstOrDefault();
        }

        #endregion Database Actions

        #region Other Methods

        /// <summary>
        /// Returns at once when the item carries no field list, so nothing is compared or written.
        /// A null old list counts as empty, so every value of every field is treated as new and
        /// linked.
        /// </summary>
        internal void WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomMetaData> oldCustomMetaDatas, Guid correlationId)
        {
            if (repositoryItem.CustomMetaDatas == null)
            {
                return;
            }

            if (oldCustomMetaDatas == null)
            {
                oldCustomMetaDatas = new List<CustomMetaData>();
            }

            CustomValues customValues = new CustomValues(connectionString, currentUser);
            foreach (CustomMetaData customMetaData in repositoryItem.CustomMetaDatas)
            {
                List<CustomValue> oldCustomValues = null;
                // SingleOrDefault throws if the old list holds two entries with the same id.
                // Reading .Value throws if either id is null.
                CustomMetaData oldCustomMetaData = oldCustomMetaDatas.SingleOrDefault(cf => cf.CustomMetaDataId.Value == customMetaData.CustomMetaDataId.Value);
                if (oldCustomMetaData != null)
                {
                    oldCustomValues = oldCustomMetaData.CustomValues;
                }

                // Delete old link custom values
                CustomMetaData tempCustomMetaData = customValues.WithoutTransaction_DeleteCustomValuesForCustomMetaDataDynamic(customMetaData, correlationId);

                // Then insert the relative link custom values
                tempCustomMetaData = customValues.WithoutTransaction_InsertOrUpdateCustomValuesForCustomMetaDataDynamic(customMetaData, correlationId);

                // Then insert the custom values
                WithoutTransaction_InsertCustomValuesForIRepositoryItem(repositoryItem, tempCustomMetaData.CustomValues, oldCustomValues, correlationId);
            }
        }

        /// <summary>
        /// Walks the stored fields, not the item's fields. A stored field that is missing from the
        /// item has no current values, so the delete step treats its list as empty and unlinks
        /// every one of its values.
        /// </summary>
        internal void WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomMetaData> oldCustomMetaDatas, Guid correlationId)
        {
            if (oldCustomMetaDatas == null)
            {
                return;
            }

            if (repositoryItem.CustomMetaDatas == null)
            {
                // Setting an empty list lets the lookup below run without a null check. As a side
                // effect, the item's CustomMetaDatas becomes an empty list instead of null.
                repositoryItem.CustomMetaDatas = new List<CustomMetaData>();
            }

            CustomValues customValues = new CustomValues(connectionString, currentUser);
            foreach (CustomMetaData customMetaData in oldCustomMetaDatas)
            {
                List<CustomValue> oldCustomValues = null;
                CustomMetaData oldCustomMetaData = repositoryItem.CustomMetaDatas.SingleOrDefault(cf => cf.CustomMetaDataId.Value == customMetaData.CustomMetaDataId.Value);
                if (oldCustomMetaData != null)
                {
                    oldCustomValues = oldCustomMetaData.CustomValues;
                }

                // The values found on the item's current entry go into the newCustomValues slot.
                // The stored field's own values go into the oldCustomValues slot, so links are
                // removed for values the item no longer has.
                WithoutTransaction_DeleteCustomValuesForIRepositoryItem(repositoryItem, customMetaData, oldCustomValues, customMetaData.CustomValues, correlationId);
            }
        }

        /// <summary>
        /// Takes a set difference by CustomValue_Id_Comparer and inserts a link only for values
        /// absent from the old list. Except also returns each value once, so duplicates in the new
        /// list yield a single link. One connection is opened and reused for every insert.
        /// </summary>
        internal void WithoutTransaction_InsertCustomValuesForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomValue> newCustomValues, List<CustomValue> oldCustomValues, Guid correlationId)
        {
            if (newCustomValues == null)
            {
                return;
            }

            if (oldCustomValues == null)
            {
                oldCustomValues = new List<CustomValue>();
            }

            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                foreach (CustomValue customValue in newCustomValues.Except(oldCustomValues, new CustomValue_Id_Comparer()))
                {
                    var p2 = new DynamicParameters();
                    p2.Add("@customValueId", customValue.CustomValueId);
                    p2.Add("@isActive", customValue.IsActive);
                    p2.Add("@domainUser", currentUser);
                    p2.Add("@correlationId", correlationId);

                    // The item type picks both the link procedure and the name of the id
                    // parameter. The six types each map to their own table.
                    switch (repositoryItem.GetItemType())
                    {
                        case RepositoryTypes.Integration:
                            p2.Add("@integrationId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInIntegrations_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.Service:
                            p2.Add("@serviceId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInServices_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.System:
                            p2.Add("@systemId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInSystems_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.MessageType:
                            p2.Add("@messageTypeId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInMessageTypes_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.EndPoint:
                            p2.Add("@endPointId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInEndPoints_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.Contract:
                            p2.Add("@contractId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInContracts_Insert", p2, commandType: CommandType.StoredProcedure);
                            break;

                        // Any other type throws, but only once there is a value to link. Links
                        // already inserted in earlier loop passes are undone only by a surrounding
                        // transaction.
                        default:
                            throw new NotImplementedException($"Could not find any implementation for repository type ({repositoryItem.GetType()})!!");
                    }
                }
            }
        }

        /// <summary>
        /// Returns when there are no old values to compare. A null new list counts as empty, so
        /// every old value is unlinked.
        /// </summary>
        internal void WithoutTransaction_DeleteCustomValuesForIRepositoryItem(IRepositoryItem repositoryItem, CustomMetaData customMetaData, List<CustomValue> newCustomValues, List<CustomValue> oldCustomValues, Guid correlationId)
        {
            if (oldCustomValues == null)
            {
                return;
            }

            if (newCustomValues == null)
            {
                newCustomValues = new List<CustomValue>();
            }
            // Values whose text is null or whitespace count as removed. For example, old {5,6}
            // against new {5 with " ", 6 with "x"} unlinks only 5.
            newCustomValues = newCustomValues.Where(cv => !string.IsNullOrWhiteSpace(cv.Value)).ToList();

            CustomValues customValues = new CustomValues(connectionString, currentUser);

            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                // Set difference by id: each old value with no matching non-blank new value is
                // unlinked.
                foreach (CustomValue customValue in oldCustomValues.Except(newCustomValues, new CustomValue_Id_Comparer()))
                {
                    var p2 = new DynamicParameters();
                    p2.Add("@customValueId", customValue.CustomValueId);
                    p2.Add("@domainUser", currentUser);
                    p2.Add("@correlationId", correlationId);

                    switch (repositoryItem.GetItemType())
                    {
                        case RepositoryTypes.Integration:
                            p2.Add("@integrationId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInIntegrations_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.Service:
                            p2.Add("@serviceId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInServices_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.System:
                            p2.Add("@systemId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInSystems_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.MessageType:
                            p2.Add("@messageTypeId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInMessageTypes_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.EndPoint:
                            p2.Add("@endPointId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInEndPoints_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        case RepositoryTypes.Contract:
                            p2.Add("@contractId", repositoryItem.GetItemId());
                            sqlConnection.Execute("cnfg_CustomValuesInContracts_Delete", p2, commandType: CommandType.StoredProcedure);
                            break;

                        // Unsupported item types throw before any value record is hard-deleted in
                        // that pass.
                        default:
                            throw new NotImplementedException($"Could not find any implementation for repository type ({repositoryItem.GetType()})!!");
                    }

                    // Only for types other than the four table-backed kinds is the CustomValue
                    // record itself removed after unlinking. For those four types the value rows
                    // belong to the field definition and are shared, so only the link is dropped.
                    if (!(customMetaData.DataType == CustomMetaDataType.StaticTableValue || customMetaData.DataType == CustomMetaDataType.DefaultTableValue || customMetaData.DataType == CustomMetaDataType.StaticTableMultipleValue || customMetaData.DataType == CustomMetaDataType.DefaultTableMultipleValue))
                    {
                        // Delete and free CustomValue record
                        var p = new DynamicParameters();
                        p.Add("@customValueId", customValue.CustomValueId);
                        p.Add("@domainUser", currentUser);
                        p.Add("@correlationId", correlationId);

                        // Runs through the base Execute helper rather than the open sqlConnection,
                        // right after the link for this value is removed.
                        Execute(p, "cnfg_CustomValues_DeleteHard");
                    }
                }
            }
        }

        #endregion Other Methods

        #region private methods

        /// <summary>
        /// Shared by Insert and Update. The data type is sent as the enum, while the repository
        /// types are cast to int. The current user and the correlation id go with every write.
        /// </summary>
        private DynamicParameters CreateDefaultParameters(CustomMetaData customMetaData, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@name", customMetaData.Name);
            p.Add("@description", customMetaData.Description);
            p.Add("@webSite", customMetaData.WebSite);
            p.Add("@dataType", customMetaData.DataType);
            p.Add("@repositoryTypes", (int)customMetaData.RepositoryTypes);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        /// <summary>
        /// Dapper maps each row into a field and a value, and the lambda folds them into the list.
        /// A field starts a new entry only when its id differs from the previous row's id. So rows
        /// for one field must arrive together: (A,v1),(A,v2),(B,none) gives A with [v1,v2] and B
        /// with []. The same field split by another row would appear twice.
        /// </summary>
        private List<CustomMetaData> Query(DynamicParameters p, string procedureName)
        {
            CustomMetaData sameCustomMetaData = null;

            List<CustomMetaData> customMetaDatas = new List<CustomMetaData>();

            using (var sqlConnection = GetSqlConnection())
            {
                // The list Dapper returns is discarded; the result is the customMetaDatas list
                // built inside the lambda.
                sqlConnection.Query<CustomMetaData, CustomValue, CustomMetaData>(
                   procedureName,
                    (cf, cv) =>
                    {
                        if (sameCustomMetaData == null || sameCustomMetaData.CustomMetaDataId != cf.CustomMetaDataId)
                        {
                            // A fresh field instance gets an empty list, so fields with no values
                            // are returned with an empty CustomValues list rather than null.
                            cf.CustomValues = new List<CustomValue>();
                            customMetaDatas.Add(cf);

                            sameCustomMetaData = cf;
                        }

                        // Dapper yields a null value when the split column is null, as for a field
                        // with no values. A value id already present on the field is skipped, so
                        // repeated join rows add it only once.
                        if (cv != null && !sameCustomMetaData.CustomValues.Any(customValue => customValue.CustomValueId == cv.CustomValueId))
                        {
                            sameCustomMetaData.CustomValues.Add(cv);
                        }

                        // The returned object is ignored because the grouping is done through the
                        // captured list.
                        return cf;
                    },
                    p,
                    splitOn: "CustomValueId,",
                    commandType: CommandType.StoredProcedure);
            }

            return customMetaDatas;
        }

        #endregion private methods
    }
}
