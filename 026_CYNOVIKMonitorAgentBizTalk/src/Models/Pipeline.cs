/*
 * A property object that owns one Details. The Details is created empty, so its Properties list is
 * ready to fill.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class Pipeline : PropertyObject
    {
        public Details Details;

        public Pipeline()
        {
            Details = new Details();
        }
    }
}
