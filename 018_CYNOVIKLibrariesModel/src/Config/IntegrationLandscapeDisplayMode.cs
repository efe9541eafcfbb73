/*
 * Defines only one mode, Default, which is also the zero value.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum IntegrationLandscapeDisplayMode
    {
        Default = 0
    }
}
