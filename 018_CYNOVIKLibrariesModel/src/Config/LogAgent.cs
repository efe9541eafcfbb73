/*
 * Serializable log agent configuration item, keyed by LogAgentId for WCF Data Services through
 * DataServiceKey, that reports its own id and the LogAgent config item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Services.Common;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Model.Config
{
    [Serializable]
    [DataServiceKey("LogAgentId")]
    public class LogAgent : StandardItem
    {
        #region Public Properties

        public int? LogAgentId { get; set; }

        [StringLength(256)]
        [Display(Name = "Artifact Renaming")]
        public string ArtifactRenaming { get; set; }

        public long LogAgentValueId { get; set; }

        public LogAgentCategory LogAgentCategory { get; set; }

        public List<LogStatusCode> LogStatusCodes { get; set; }

        public BizTalkLogAgent BizTalkLogAgent { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns LogAgentId as is, so an agent whose id is unset yields null rather than
        /// throwing.
        /// </summary>
        public override int? GetItemId()
        {
            return LogAgentId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.LogAgent;
        }      
        #endregion
    }
}
