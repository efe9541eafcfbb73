namespace VALRITO.Models.Generic.Artifacts
{
    /// <summary>
    /// The kind of artifact an Information describes.
    /// </summary>
    public enum ArtifactType
    {
        Solution,
        Service,
        Controller
    }
}
