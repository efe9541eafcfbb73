using System.Collections.Generic;

namespace VALRITO.Models.Generic.Converters
{
    /// <summary>
    /// A settings model that carries protected values: each key is the masked text that stands in
    /// the model for a secret, each value the secret itself.
    /// </summary>
    public interface IProtectedModel
    {
        Dictionary<string, string> ProtectedValues { get; set; }
    }
}
