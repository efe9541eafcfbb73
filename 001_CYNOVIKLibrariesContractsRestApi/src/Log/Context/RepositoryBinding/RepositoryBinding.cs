/*
 * Makes Json.NET serialize the transport contract through RepositoryBindingConverter, so the
 * hand-written ToJson layout is used.
 */
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.JsonConverters;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    [JsonConverter(typeof(RepositoryBindingConverter))]
    public class RepositoryBinding : BindTransportContract
    {

    }
}
