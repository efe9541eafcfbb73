/*
 * Abstract base that adds an optional direction and a system to the shared Name.
 */
namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base
{
    public abstract class BindBaseService : BindBaseItem
    {
        public virtual LogEventEndPointDirection? Direction { get; set; }

        public virtual BindSystem System { get; set; }
    }
}
