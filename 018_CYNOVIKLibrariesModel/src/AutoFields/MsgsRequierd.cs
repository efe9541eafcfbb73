/*
 * Message set with a single required text, passed as IMsgs to input schemas.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class MsgsRequierd : IMsgs
    {
        public string required { get; set; }
    }
}
