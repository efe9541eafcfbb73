/*
 * A named system item; it serializes through the base ToJson as an object holding only Name.
 */
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindSystem : BindBaseItem
    {
    }
}
