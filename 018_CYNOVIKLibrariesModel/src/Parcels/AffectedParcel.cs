/*
 * Describes one parcel affected by an operation, with its new, old and copied data held as untyped
 * objects, plus display details.
 */
using CYNOVIK.Libraries.Model.Parcels.Types;
using Newtonsoft.Json;
using System;

namespace CYNOVIK.Libraries.Model.Parcels
{
    public class AffectedParcel
    {
        public string Type { get; set; }
        public ParcelType ParcelTypeId { get; set; }
        /// <summary>
        /// Looks up the enum member name on every read; a ParcelTypeId that is not a defined
        /// ParcelType yields null.
        /// </summary>
        public string ParcelTypeName { get { return Enum.GetName(typeof(ParcelType), this.ParcelTypeId); } }
        public string Icon { get; set; }
        public string DisplayName { get; set; }
        public object NewData { get; set; }
        public object OldData { get; set; }
        public object NewDataCopy { get; set; }
        /// <summary>
        /// Html and Changed are constant: Html is always empty and Changed is always false,
        /// whatever the data holds.
        /// </summary>
        public string Html { get { return ""; } }

        public bool Changed { get { return false; } }
    }
}
