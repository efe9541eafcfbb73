/*
 * Reference from an integration to an exported contract by that contract's baselineId.
 */
namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    public class contractIdObject
    {
        public string contractId { get; set; }
    }
}
