using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class CustomFields : DataAccess
    {
        #region Constructors and Destructors

        /// <summary>
        /// Creates a new instance of CustomFields class.
        /// </summary>
        /// <param name="connectionString">A value indicating a connection to a database.</param>      
        /// <param name="currentUser">A value indicating the current user.</param>      
        public CustomFields(string connectionString, string currentUser)
            :  base( connectionString, currentUser)
        {
         

        }
       
        #endregion Constructors and Destructors
        
        #region Public Methods

        /// <summary>
        /// Selects all the custom fields from the configuration database.
        /// </summary>
        /// <param name="includeDeleted">A value indicating whether to include deleted items in the result.</param>
        /// <returns>All the custom fields from the database.</returns>	
        public List<CustomField> SelectAll(bool includeDeleted)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted, null, null, null);
            return Query(parameters, "cnfg_CustomFields_SelectAll");
        }

        /// <summary>
        ///  Selects all custom fields of the configuration database.
        /// </summary>
        /// <param name="includeDeleted">A value indicating whether to include deleted items in the result.</param>
        /// <param name="numberOfItems">A value represent the number of items per page.</param>
        /// <param name="page">A value indicating the page number.</param>
        /// <param name="filter">A value indicating the words to filter by.</param>
        /// <param name="customFieldTypeId">A value representing the CustomFieldType.</param>
        /// <param name="basicModel">
        /// If true ommit the CustomFieldType, Customvalues, contracts and System Owner information and returns a faster query.
        /// </param>
        /// <param name="orderBy">Specify the field and direction to order data (views service need this).</param>
        /// <returns>All the custom fields from the database.</returns>		
        public List<CustomField> SelectAll(
            bool includeDeleted, 
            int numberOfItems, 
            int page, 
            string filter = "", 
            int? customFieldTypeId = null,
            bool basicModel = false,
            string orderBy = "")
        {

            var parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted, null, null, null);
            parameters.Add("@numberOfItems", numberOfItems, null, null, null);
            parameters.Add("@page", page, null, null, null);
            // Optional parameters that are left out let the procedure use its own default instead
            // of receiving null.
            if (customFieldTypeId != null)
            {
                parameters.Add("@customFieldTypeId", customFieldTypeId, null, null, null);
            }

            parameters.Add("@basicModel", basicModel, null, null, null);


            // Only an empty or null filter is left out. A whitespace filter is sent to the
            // procedure, unlike orderBy below, which skips whitespace as well.
            if (string.IsNullOrEmpty(filter) == false)
            {
                parameters.Add("@s", filter, null, null, null);
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                parameters.Add("@orderBy", orderBy, null, null, null);
            }

            return Query(parameters, "cnfg_CustomFields_SelectAll");

        }

        /// <summary>
        /// Selects all custom fields for a specific integration.
        /// </summary>
        /// <param name="integrationId">A value indicating the id of an integration.</param>
        /// <returns>All custom fields with custom values for the specific integration.</returns>		
        public virtual List<CustomField> SelectByIntegrationId(int integrationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@integrationId", integrationId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInIntegrations_SelectByIntegrationId");
        }

        /// <summary>
        /// Selects all custom fields for a specific service.
        /// </summary>
        /// <param name="serviceId">A value indicating the id of a service.</param>
        /// <returns>All custom fields with custom values for the specific service.</returns>		
        public virtual List<CustomField> SelectByServiceId(int serviceId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@serviceId", serviceId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInServices_SelectByServiceId");
        }

        /// <summary>
        /// Selects all custom fields for a specific contract.
        /// </summary>
        /// <param name="contractId">A value indicating the id of a contract.</param>
        /// <returns>All custom fields with custom values for the specific contract.</returns>		
        public virtual List<CustomField> SelectByContractId(int contractId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@contractId", contractId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInContracts_SelectByContractId");
        }

        /// <summary>
        /// Selects all custom fields for a specific system.
        /// </summary>
        /// <param name="systemId">A value indicating the id of a system.</param>
        /// <returns>All custom fields with custom values for the specific system.</returns>		
        public virtual List<CustomField> SelectBySystemId(int systemId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@systemId", systemId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInSystems_SelectBySystemId");
        }

        /// <summary>
        /// Selects all custom fields for a specific endPoint.
        /// </summary>
        /// <param name="endPointId">A value indicating the id of an endPoint.</param>
        /// <returns>All custom fields with custom values for the specific endPoint.</returns>		
        public virtual List<CustomField> SelectByEndPointId(int endPointId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@endPointId", endPointId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInEndPoints_SelectByEndPointId");
        }

        /// <summary>
        /// Selects all custom fields for a specific message type.
        /// </summary>
        /// <param name="messageTypeId">A value indicating the id of a message type.</param>
        /// <returns>All custom fields with custom values for the specific message type.</returns>		
        public virtual List<CustomField> SelectByMessageTypeId(int messageTypeId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@messageTypeId", messageTypeId, null, null, null);
            return Query(parameters, "cnfg_CustomFieldsInMessageTypes_SelectByMessageTypeId");
        }

		/// <summary>
        /// Inserts a custom field in the configuration database.
        /// </summary>
        /// <param name="customField">The custom field to insert in the configuration database.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        /// <returns>A custom field from the database.</returns>
        public virtual CustomField Insert(CustomField customField, Guid correlationId)
        {
            // This CustomValues instance uses the same connection string and user, so its
            // connections join the transaction below.
            var customValues = new CustomValues(connectionString, currentUser);

            var parameters = this.CreateDefaultParameters(customField, correlationId);

            CustomField insertedItem;
            // Each query inside this block opens its own connection through GetSqlConnection,
            // which joins the ambient transaction. The field row and its custom values are
            // therefore committed together, or rolled back together if anything throws before
            // Complete.
            using (var scope = new TransactionScope())
            {
                // Single throws if the insert procedure returns no row or more than one, and the
                // scope then rolls back.
                insertedItem = Query(parameters, "cnfg_CustomFields_Insert").Single();
                // The new id is written back into the caller's object so the custom values below
                // are linked to the inserted field. This means the argument is changed even when
                // the transaction later fails.
                customField.CustomFieldId = insertedItem.CustomFieldId.Value;
                customValues.WithoutTransaction_InsertOrUpdateCustomValuesForCustomField(customField, correlationId);
                
                scope.Complete();
            }
            // The read happens after the scope is disposed, so it returns the committed row
            // together with its values and type.
            return this.SelectById(insertedItem.CustomFieldId.Value);
        }

        /// <summary>
        /// Updates a custom field in the configuration database.
        /// </summary>
        /// <param name="customField">The custom field to update in the configuration database.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        /// <returns>A custom field from the database.</returns>
        public CustomField Update(CustomField customField, Guid correlationId)
        {
            var customValues = new CustomValues(connectionString, currentUser);

            var parameters = this.CreateDefaultParameters(customField, correlationId);

            parameters.Add("@customFieldId", customField.CustomFieldId);
            parameters.Add("@isActive", customField.IsActive);
            parameters.Add("@isDeleted", customField.IsDeleted);

            using (var scope = new TransactionScope())
            {
                // Single throws when the update procedure returns no row, and nothing in the scope
                // is committed then.
                Query(parameters, "cnfg_CustomFields_Update").Single();
                // Existing values are deleted before the submitted ones are inserted. Swapping
                // these two calls would remove the values that were just written.
                customValues.WithoutTransaction_DeleteCustomValuesForCustomField(customField, correlationId);
                customValues.WithoutTransaction_InsertOrUpdateCustomValuesForCustomField(customField, correlationId);
                
                scope.Complete();
            }
            return this.SelectById(customField.CustomFieldId.Value);

        }

        /// <summary>
        /// Creates parameter for the query that execute database actions: (INSERT, UPDATE, DELETE).
        /// </summary>
        /// <param name="customField">The custom field.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        /// <returns>Database parameters.</returns>
        private DynamicParameters CreateDefaultParameters(CustomField customField, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@name", customField.Name);
            parameters.Add("@description", customField.Description);
            parameters.Add("@webSite", customField.WebSite);
            // ValueType must be set. A field without one throws here before any database call is
            // made.
            parameters.Add("@valueType", customField.ValueType.CustomFieldTypeId);
            parameters.Add("@singleValue", customField.SingleValue);

            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            return parameters;
        }

        /// <summary>
        /// Counts all custom fields of the configuration database.
        /// </summary>
        /// <param name="includeDeleted">A value indicating whether to include deleted items in the result.</param>	
        /// <param name="filter">A value representing the desire word to filter.</param>	
        /// <param name="customFieldTypeId">A value representing the CustomFieldType.</param>	
        /// <returns>The number of items in the database.</returns>
        public int CountAll(bool includeDeleted, string filter = "", int? customFieldTypeId = null)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted, null, null, null);

            // Keep these conditions the same as in the paged SelectAll so the count matches the
            // pages it describes.
            if (string.IsNullOrEmpty(filter) == false)
            {
                parameters.Add("@s", filter, null, null, null);
            }

            if (customFieldTypeId != null)
            {
                parameters.Add("@customFieldTypeId", customFieldTypeId, null, null, null);
            }

            return Count(parameters, "cnfg_CustomFields_CountAll");

        }

        /// <summary>
        /// Deletes a custom field in the configuration database.
        /// </summary>
        /// <param name="customField">The custom field to delete in the configuration database.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        public void Delete(CustomField customField, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@customFieldId", customField.CustomFieldId);

            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            // The delete procedure and its audit entry under correlationId run in a single
            // transaction.
            using (var scope = new TransactionScope())
            {
                Execute(parameters, "cnfg_CustomFields_Delete");
                scope.Complete();
            }
        }

        /// <summary>
        /// Restores a custom field in the configuration database.
        /// </summary>
        /// <param name="customField">The custom field to restore in the configuration database.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        public void Restore(CustomField customField, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@customFieldId", customField.CustomFieldId);

            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            // Runs the restore procedure in a transaction, in the same way as Delete.
            using (var scope = new TransactionScope())
            {
                Execute(parameters, "cnfg_CustomFields_Restore");
                scope.Complete();
            }
        }

        /// <summary>
        /// Selects a custom field with the specified id from the database.
        /// </summary>
        /// <remarks>This method has been deprecated, use SelectById</remarks>
        /// <param name="customFieldId">The id of the custom field which should be returned.</param> 
        /// <param name="basicModel">A value indicating if a basic model should be returned with no nested properties.</param> 
        /// <returns>The custom field with the specified id.</returns>
        [Obsolete("Use SelectById", true)]
        public CustomField SelectByKey(int customFieldId, bool basicModel = false)
        {
            return this.SelectById(customFieldId, basicModel);
        }


        /// <summary>
        /// Selects a custom field with the specified id from the database.
        /// </summary>
        /// <param name="customFieldId">The id of the custom field which should be returned.</param> 
        /// <param name="basicModel">A value indicating if a basic model should be returned with no nested properties.</param> 
        /// <returns>The custom field with the specified id.</returns>
        public CustomField SelectById(int customFieldId, bool basicModel = false)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@customFieldId", customFieldId);

            parameters.Add("@basicModel", basicModel);

            // Returns null when no field has this id.
            return Query(parameters, "cnfg_CustomFields_SelectByKey").SingleOrDefault();
        }

        /// <summary>
        /// Selects a custom field with the specified name from the database.
        /// </summary>
        /// <param name="name">The name of the custom field which should be returned.</param> 
        /// <returns>The custom field with the specified name.</returns>
        public CustomField SelectByName(string name)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@name", name);

            // If several fields share the name, the first one the procedure returns is used.
            return Query(parameters, "cnfg_CustomFields_SelectByName").FirstOrDefault();
        }

        #endregion Public Methods

        #region Internal  Methods

        /// <summary>
        /// Adds the custom values of the custom fields of an item in the configuration database.
        /// </summary>
        /// <param name="repositoryItem">The item whose custom fields should be stored in the configuration database.</param>
        /// <param name="oldCustomFields">Old items to audit changes.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        internal void WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomField> oldCustomFields , Guid correlationId)
        {
            if (repositoryItem.CustomFields == null)
            {
                return;
            }

            if (oldCustomFields == null)
            {
                oldCustomFields = new List<CustomField>();
            }
            foreach (var customField in repositoryItem.CustomFields)
            {
                List<CustomValue> oldCustomValues = null;

                // SingleOrDefault throws if the old list holds the same field id twice. .Value
                // throws if either field has no id.
                var oldCustomField = oldCustomFields.SingleOrDefault(cf => cf.CustomFieldId.Value == customField.CustomFieldId.Value);

                if (oldCustomField != null)
                {
                    oldCustomValues = oldCustomField.CustomValues.ToList();
                }

               
                // Only values missing from the old field are inserted. A field that did not exist
                // before has every one of its values inserted.
                this.WithoutTransaction_InsertCustomValuesForIRepositoryItem(repositoryItem, customField.CustomValues.ToList(), oldCustomValues, correlationId);
            }
        }

        /// <summary>
        /// Deletes the removed custom values of the custom fields of an item in the configuration database.
        /// </summary>
        /// <param name="repositoryItem">The item whose custom fields should be compared with the old ones.</param>
        /// <param name="oldCustomFields">Old items to audit changes.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        internal void WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomField> oldCustomFields, Guid correlationId)
        {
            if (oldCustomFields == null)
            {
                return;
            }
        
            // The item's CustomFields is replaced by an empty list, so the caller's object is
            // changed. Every old value is then treated as removed.
            if (repositoryItem.CustomFields == null)
            {
                repositoryItem.CustomFields = new List<CustomField>();
            }
            foreach (var oldCustomField in oldCustomFields)
            {
                List<CustomValue> newCustomValues = null;

                var customField = repositoryItem.CustomFields.SingleOrDefault(cf => cf.CustomFieldId.Value == oldCustomField.CustomFieldId.Value);

                // When a field is missing from the item, newCustomValues stays null, and every old
                // value of that field is deleted.
                if (customField != null)
                {
                    newCustomValues = customField.CustomValues.ToList();
                }

                this.WithoutTransaction_DeleteCustomValuesForIRepositoryItem(repositoryItem, newCustomValues, oldCustomField.CustomValues.ToList(), correlationId);
            }

        }

        /// <summary>
        /// Add custom values for a specific item.
        /// </summary>
        /// <param name="repositoryItem">Parent item.</param>
        /// <param name="oldCustomValues">Old item to audit changes.</param>
        /// <param name="newCustomValues">New item to audit changes.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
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
            // A connection opened here joins the caller's ambient transaction if there is one.
            // Otherwise each insert commits on its own.
            using (var conn = this.GetSqlConnection())
            {
                // Values are compared by id through CustomValue_Id_Comparer. For example, new {1,
                // 2, 3} against old {2} inserts 1 and 3. Except also drops repeated ids within the
                // new list, so each value is linked once.
                foreach (CustomValue customValue in newCustomValues.Except(oldCustomValues, new CustomValue_Id_Comparer()))
                {
                    var parameters = new DynamicParameters();
                    parameters.Add("@customValueId", customValue.CustomValueId);
                    parameters.Add("@isActive", customValue.IsActive);
                    parameters.Add("@domainUser", currentUser);
                    parameters.Add("@correlationId", correlationId);
                    switch (repositoryItem.GetItemType())
                    {
                        case RepositoryTypes.Integration:
                            parameters.Add("@integrationId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInIntegrations_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.Service:
                            parameters.Add("@serviceId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInServices_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.System:
                            parameters.Add("@systemId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInSystems_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.MessageType:
                            parameters.Add("@messageTypeId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInMessageTypes_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.EndPoint:
                            parameters.Add("@endPointId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInEndPoints_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.Contract:
                            parameters.Add("@contractId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInContracts_Insert", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        // Item types without a link procedure throw. Any value inserted earlier in
                        // this loop stays in place unless a surrounding transaction rolls it back.
                        default:
                            throw new NotImplementedException(
                                string.Format("Could not find any implementation for repository type ({0})!!", repositoryItem.GetType()));

                    }
                }
            }
  
        
        }

        /// <summary>
        /// Delete custom values for a specific item.
        /// </summary>
        /// <param name="repositoryItem">Parent item.</param>
        /// <param name="oldCustomValues">Old item to audit changes.</param>
        /// <param name="newCustomValues">New item to audit changes.</param>
        /// <param name="correlationId">Id to track changes in audits.</param>
        internal void WithoutTransaction_DeleteCustomValuesForIRepositoryItem(IRepositoryItem repositoryItem, List<CustomValue> newCustomValues, List<CustomValue> oldCustomValues, Guid correlationId)
        {
            if (oldCustomValues == null)
            {
                return;
            }

            if (newCustomValues == null)
            {
                newCustomValues = new List<CustomValue>();
            }
            using (var conn = this.GetSqlConnection())
            {
                // Old {1, 2} against new {2, 4} deletes only the link to value 1. Value 4 is left
                // to the insert method.
                foreach (CustomValue customValue in oldCustomValues.Except(newCustomValues, new CustomValue_Id_Comparer()))
                {
                    var parameters = new DynamicParameters();
                    parameters.Add("@customValueId", customValue.CustomValueId);
                    parameters.Add("@domainUser", currentUser);
                    parameters.Add("@correlationId", correlationId);
                    switch (repositoryItem.GetItemType())
                    {
                        case RepositoryTypes.Integration:
                            parameters.Add("@integrationId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInIntegrations_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.Service:
                            parameters.Add("@serviceId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInServices_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.System:
                            parameters.Add("@systemId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInSystems_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.MessageType:
                            parameters.Add("@messageTypeId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInMessageTypes_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.EndPoint:
                            parameters.Add("@endPointId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInEndPoints_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        case RepositoryTypes.Contract:
                            parameters.Add("@contractId", repositoryItem.GetItemId());
                            conn.Execute("cnfg_CustomValuesInContracts_Delete", parameters, commandType: CommandType.StoredProcedure);
                            break;
                        // Item types without a link procedure throw here, the same as in the
                        // insert method.
                        default:
                            throw new NotImplementedException(
                                string.Format("Could not find any implementation for repository type ({0})!!", repositoryItem.GetType()));

                    }
                }
            }


        }

        #endregion Internal  Methods
  
        #region Private  Methods
        /// <summary>
        /// Turns the joined rows of a procedure into one CustomField per id, with its
        /// CustomFieldType and its CustomValues attached. Rows for the same field must come back
        /// next to each other, because only the last field seen is compared. If the rows for field
        /// 5 are split by a row for field 7, field 5 is added to the list twice, each copy holding
        /// only part of its values.
        /// </summary>
        private List<CustomField> Query(DynamicParameters p, string procedureName)
        {
			CustomField current = null;
			List<CustomField> customFields = new List<Model.Config.CustomField>();
            
            using (IDbConnection conn = this.GetSqlConnection()) {
            
                // The list returned by conn.Query is ignored. The result is built inside the
                // mapping callback in customFields, in the order the first row of each field
                // arrives.
                conn.Query<CustomField, CustomFieldType, CustomValue, CustomField>(procedureName, (cf, ct, cv) =>
                {
                    // A new field starts whenever the id differs from the previous row. Its
                    // ValueType is taken from that first row only, so later rows of the same field
                    // cannot change it.
                    if (current == null || current.CustomFieldId != cf.CustomFieldId)
                    {
						cf.CustomValues = new System.Collections.ObjectModel.Collection<CustomValue>();
						customFields.Add(cf);
						current = cf;
                        current.ValueType = ct;
				    }

                    // cv is null when the row carries no custom value, so a field without values
                    // ends up with an empty collection. A value id that is already present is
                    // skipped, so a value repeated across joined rows is added once.
                    if (cv != null && !current.CustomValues.Any(customValue => customValue.CustomValueId == cv.CustomValueId))
                    {
                        // Each value gets the ValueType instance of its field.
                        cv.ValueType = current.ValueType;
                        current.CustomValues.Add(cv);
                    }
                    return cf;
                }
                , p, commandType: CommandType.StoredProcedure, splitOn: "CustomFieldTypeId,CustomValueId,");
            }

            return customFields;


        }

        #endregion Private  Methods

    }

}
