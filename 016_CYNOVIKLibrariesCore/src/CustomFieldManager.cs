/*
 * Wraps a CustomFields data context built from the connection string and user. Every CustomField
 * it hands back has had DecompressCustomValuesFile applied, and Save applies
 * CompressCustomValuesFile before writing. List reads go through DecompressCustomFields and single
 * reads chain the extension directly. Counts, Delete, Restore and IsNameAvailable pass straight to
 * the context with no conversion. Paired methods such as GetAll and GetAllActive differ only in
 * the true or false they pass as the context's first argument.
 */
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Extensions;

namespace CYNOVIK.Libraries.Core
{
    public class CustomFieldManager
    {
        /// <summary>
        /// Single context used by every method; it carries the connection string and user given to
        /// the constructor.
        /// </summary>
        private readonly CustomFields customFieldContext;

        public CustomFieldManager(string connectionString, string domainUser)
        {
            customFieldContext = new CustomFields(connectionString, domainUser);
        }

        /// <summary>
        /// Passes true as the context's leading flag, where GetAllActive passes false.
        /// numberOfItems, page, filter, type id, basicModel and orderBy are forwarded unchanged.
        /// </summary>
        public IList<CustomField> GetAll(int numberOfItems, int page, string filter = "", int? customFieldTypeId = null, bool basicModel = false, string orderBy = "")
        {
            return DecompressCustomFields(customFieldContext.SelectAll(true, numberOfItems, page, filter, customFieldTypeId, basicModel, orderBy));
        }

        public IList<CustomField> GetAllActive()
        {
            return DecompressCustomFields(customFieldContext.SelectAll(false));
        }

        public IList<CustomField> GetAllActive(int numberOfItems, int page, string filter = "", int? customFieldTypeId = null, bool basicModel = false, string orderBy = "")
        {
            return DecompressCustomFields(customFieldContext.SelectAll(false, numberOfItems, page, filter, customFieldTypeId, basicModel, orderBy));
        }

        public int CountAll(string filter = "", int? customFieldTypeId = null)
        {
            return customFieldContext.CountAll(true, filter, customFieldTypeId);
        }

        public int CountAllActive(string filter = "", int? customFieldTypeId = null)
        {
            return customFieldContext.CountAll(false, filter, customFieldTypeId);
        }

        [Obsolete("Use GetById")]
        public CustomField GetByKey(int customFieldId, bool basicModel = false)
        {
            return GetById(customFieldId, basicModel);
        }

        public CustomField GetById(int customFieldId, bool basicModel = false)
        {
            return customFieldContext.SelectById(customFieldId, basicModel).DecompressCustomValuesFile();
        }

        public CustomField GetByName(string name)
        {
            return customFieldContext.SelectByName(name).DecompressCustomValuesFile();
        }

        /// <summary>
        /// A CustomFieldId with a value sends the field to Update, and null sends it to Insert. The
        /// outgoing model is compressed and the entity the context returns is decompressed,
        /// matching what the Get methods return.
        /// </summary>
        public CustomField Save(CustomField customField, Guid correlationId)
        {
            if (customField.CustomFieldId.HasValue)
            {
                return customFieldContext.Update(customField.CompressCustomValuesFile(), correlationId).DecompressCustomValuesFile();
            }
            else
            {
                return customFieldContext.Insert(customField.CompressCustomValuesFile(), correlationId).DecompressCustomValuesFile();
            }
        }

        public List<CustomField> GetCustomFieldsByContractId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectByContractId(id));
        }

        public List<CustomField> GetCustomFieldsByEndPointId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectByEndPointId(id));
        }

        public List<CustomField> GetCustomFieldsByMessageTypeId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectByMessageTypeId(id));
        }

        public List<CustomField> GetCustomFieldsBySystemId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectBySystemId(id));
        }

        public List<CustomField> GetCustomFieldsByServiceId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectByServiceId(id));
        }

        public List<CustomField> GetCustomFieldsByIntegrationId(int id)
        {
            return DecompressCustomFields(customFieldContext.SelectByIntegrationId(id));
        }

        public void Delete(CustomField customField, Guid correlationId)
        {
            customFieldContext.Delete(customField, correlationId);
        }

        public void Restore(CustomField customField, Guid correlationId)
        {
            customFieldContext.Restore(customField, correlationId);
        }

        /// <summary>
        /// Decompresses each item in place and returns the same list object. ForEach discards the
        /// extension's return value, so this depends on the extension changing the item itself.
        /// Null and empty lists are returned as they are.
        /// </summary>
        private List<CustomField> DecompressCustomFields(List<CustomField> customFields)
        {
            if (customFields != null && customFields.Count > 0)
            {
                customFields.ForEach(cf => cf.DecompressCustomValuesFile());
            }
            return customFields;
        }

        /// <summary>
        /// True only when SelectByName finds nothing, so a field already holding that name,
        /// including one being edited, makes the name count as taken.
        /// </summary>
        public bool IsNameAvailable(string customFieldName)
        {
            return customFieldContext.SelectByName(customFieldName) == null;
        }
    }
}
