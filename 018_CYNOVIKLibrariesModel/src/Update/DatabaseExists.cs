
/*
 * Result of an existence check; HasError is true whenever Error is non-null.
 */
namespace CYNOVIK.Libraries.Model.Update
{
    public class DatabaseExists
    {
        public bool Exists { get; set; }

        public bool HasError { get { return Error != null; } }

        public Api.v2.Error Error { get; set; }
    }
}
