/*
 * Abstract base for repository items such as integrations, services, systems, message types, end
 * points and contracts, adding artifact renaming, custom fields and custom meta data to the
 * standard item. GetItemType maps the exact runtime type to a RepositoryTypes value. GetItemId
 * then switches on that value, casts to the concrete class and reads its own id property, so a
 * type has to appear in both methods.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    /// <summary>
    /// Defines the interface for repository configuration item. It implements the possibility for custom fields.
    /// </summary>
    public abstract class RepositoryItem : StandardItem, IRepositoryItem
    {
        #region Public Properties

        [StringLength(256)]
        [Display(Name = "Artifact Renaming")]
        public string ArtifactRenaming { get; set; }

        public List<CustomField> CustomFields { get; set; }

        #endregion

        public List<CustomMetaData> CustomMetaDatas { get; set; }

        #region Public Methods

        /// <exception cref="NotImplementedException"></exception>
        public RepositoryTypes GetItemType()
        {
            // Compares exact types, so a subclass of any listed class is not recognised and
            // throws. Config.System is named through global:: because a bare System here could
            // mean the root namespace.
            Type type = GetType();
            if (type == typeof(Integration))
            {
                return RepositoryTypes.Integration;
            }
            else if (type == typeof(Service))
            {
                return RepositoryTypes.Service;
            }
            else if (type == typeof(global::CYNOVIK.Libraries.Model.Config.System))
            {
                return RepositoryTypes.System;
            }
            else if (type == typeof(MessageType))
            {
                return RepositoryTypes.MessageType;
            }
            else if (type == typeof(EndPoint))
            {
                return RepositoryTypes.EndPoint;
            }
            else if (type == typeof(Contract))
            {
                return RepositoryTypes.Contract;
            }
            else
            {
                throw new NotImplementedException(String.Format("Could not find any implementation for repository type ({0})!!", type));
            }
        }

        /// <summary>
        /// Gets the item identifier.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public override int? GetItemId()
        {
            // A type that GetItemType does not know throws there, before the switch runs. For
            // example, an Integration resolves to RepositoryTypes.Integration and returns its
            // IntegrationId, which may be null.
            switch (GetItemType())
            {
                case RepositoryTypes.Integration:
                    return ((Integration)this).IntegrationId;
                case RepositoryTypes.Service:
                    return ((Service)this).ServiceId;
                case RepositoryTypes.System:
                    return ((global::CYNOVIK.Libraries.Model.Config.System)this).SystemId;
                case RepositoryTypes.MessageType:
                    return ((MessageType)this).MessageTypeId;
                case RepositoryTypes.EndPoint:
                    return ((EndPoint)this).EndPointId;
                case RepositoryTypes.Contract:
                    return ((Contract)this).ContractId;
                default:
                    throw new NotImplementedException(string.Format("Could not find any implementation for repository type ({0})!!", GetType()));
            }
        }

        #endregion
    }
}
