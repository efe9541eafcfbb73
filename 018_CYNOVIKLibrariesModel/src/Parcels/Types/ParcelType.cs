namespace CYNOVIK.Libraries.Model.Parcels.Types
{
    /// <summary>
    /// The kind of items a parcel carries.
    /// </summary>
    public enum ParcelType
    {
        System = 1,

        Service = 2,

        Integration = 3,

        CustomMetaData = 4,

        InformationSourceAttributes_ProductionStatus = 5
    }
}
