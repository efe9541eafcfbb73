using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Messages
{
    /// <summary>
    /// The text shown when a required field is empty.
    /// </summary>
    public class MessageRequierd : IMessage
    {
        public string required { get; set; }
    }
}
