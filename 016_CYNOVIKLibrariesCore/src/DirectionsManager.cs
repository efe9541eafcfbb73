#region using

#endregion
namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// This class define the business rules around the directions managament
    /// </summary>
    public class DirectionsManager
    {
        #region Public methods
        /// <summary>
        /// Public constructor for the Class.
        /// </summary>
        public DirectionsManager()
        {
        }
        #endregion
    }
}
