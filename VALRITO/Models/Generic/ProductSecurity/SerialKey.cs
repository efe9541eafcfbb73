using System;

namespace VALRITO.Models.Generic.ProductSecurity
{
    /// <summary>
    /// The outcome of a licence key check. ExpirationDate is meaningful for trial keys only.
    /// </summary>
    public class SerialKey
    {
        public bool IsValid { get; set; }

        public SerialKeyType Type { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
