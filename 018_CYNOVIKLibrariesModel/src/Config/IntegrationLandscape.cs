/*
 * Holds the drawing of one integration: the Integration it draws, how it is displayed, and the
 * stored layout string, which is kept and returned without being read here.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The drawing of an integration.
    /// </summary>
    [Serializable]
    public class IntegrationLandscape : StandardItem
    {
        #region Public Properties

        public int? IntegrationLandscapeId { get; set; }

        /// <summary>
        /// A full Integration object rather than an id, so the landscape reaches that integration's
        /// Services and Contracts lists.
        /// </summary>
        public Integration Integration { get; set; }

        public IntegrationLandscapeDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// The layout of the landscape, as stored.
        /// </summary>
        public string Positions { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return IntegrationLandscapeId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.IntegrationLandscape;
        }

        #endregion
    }
}
