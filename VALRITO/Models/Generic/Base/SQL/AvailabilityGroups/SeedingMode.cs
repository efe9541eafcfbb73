namespace VALRITO.Models.Generic.Base.SQL.AvailabilityGroups
{
    /// <summary>
    /// How a replica gets the databases added to its group (sys.availability_replicas.seeding_mode_desc).
    /// </summary>
    public enum SeedingMode
    {
        Automatic,
        Manual
    }
}
