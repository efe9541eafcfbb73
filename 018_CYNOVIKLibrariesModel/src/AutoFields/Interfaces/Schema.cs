/*
 * Abstract base whose three members are all abstract, so each derived schema supplies its own
 * storage or a computed type.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    public abstract class Schema : ISchema
    {
        public abstract string property { get; set; }
        public abstract string type { get; set; }
        public abstract string description { get; set; }
    }
}
