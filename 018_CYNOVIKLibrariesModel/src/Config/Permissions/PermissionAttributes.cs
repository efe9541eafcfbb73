using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using Newtonsoft.Json.Linq;
using System;

namespace CYNOVIK.Libraries.Model.Config.Permissions
{
    /// <summary>
    /// Defines that the permission object type has global support
    /// </summary>
    public class PermissionGlobalAttribute : Attribute
    {
        /// <summary>
        /// Starts as an empty array, but the constructor always replaces it with the params array,
        /// which is empty when no types are passed.
        /// </summary>
        public PermissionObjectTypes[] ForObjectTypes
        {
            get;
            set;
        } = new PermissionObjectTypes[] { };

        /// <summary>
        /// With no arguments the attribute lists no object types.
        /// </summary>
        public PermissionGlobalAttribute(params PermissionObjectTypes[] forObjectTypes)
        {
            this.ForObjectTypes = forObjectTypes;
        }
    }

    /// <summary>
    /// Defines that the permission object type has master access support. To check if master access 
    /// should be validated the object type have to include the PermissionHasObjectIdAttribute.
    /// </summary>
    public class PermissionMasterAccessAttribute : Attribute
    {
        /// <summary>
        /// Starts as an empty array, but the constructor always replaces it with the params array.
        /// </summary>
        public PermissionObjectTypes[] ForObjectTypes
        {
            get;
            set;
        } = new PermissionObjectTypes[] { };

        /// <summary>
        /// Only takes effect for an object type that also carries PermissionHasObjectIdAttribute,
        /// as the class summary states.
        /// </summary>
        public PermissionMasterAccessAttribute(params PermissionObjectTypes[] forObjectTypes)
        {
            this.ForObjectTypes = forObjectTypes;
        }
    }

    /// <summary>
    /// Defines that the permission object type have global support.
    /// </summary>
    public class PermissionCanHaveGlobal : Attribute
    {
        /// <summary>
        /// Stores the constructor argument under a different property name than the sibling
        /// attributes use.
        /// </summary>
        public PermissionObjectTypes[] GlobalObjectTypes
        {
            get;
            set;
        } = new PermissionObjectTypes[] { };

        /// <summary>
        /// With no arguments no global object types are listed.
        /// </summary>
        public PermissionCanHaveGlobal(params PermissionObjectTypes[] forObjectTypes)
        {
            this.GlobalObjectTypes = forObjectTypes;
        }
    }

    /// <summary>
    /// Defines that the permission object type have children support.
    /// </summary>
    public class PermissionChildren : Attribute
    {
        /// <summary>
        /// Lists the object types treated as children of the marked type.
        /// </summary>
        public PermissionObjectTypes[] ChildrenObjectTypes
        {
            get;
            set;
        } = new PermissionObjectTypes[] { };

        /// <summary>
        /// With no arguments no child types are listed.
        /// </summary>
        public PermissionChildren(params PermissionObjectTypes[] forObjectTypes)
        {
            this.ChildrenObjectTypes = forObjectTypes;
        }
    }

    
}
