using VALRITO.Models.Generic.ProductSecurity;

namespace VALRITO.Libraries.Common.ProductSecurity
{
    /// <summary>
    /// The product's licence check. The maker's key format and verification are not available,
    /// so this check accepts no key: every customer name and product key is answered as not
    /// valid. There is deliberately no key, setting or bypass that passes it.
    /// </summary>
    public static class SerialKeyVerification
    {
        /// <summary>
        /// The result of checking the key for the product and customer: always a key that is not
        /// valid and of no type.
        /// </summary>
        public static SerialKey VerifyKey(int productId, string customerName, string productKey)
        {
            return new SerialKey { IsValid = false, Type = SerialKeyType.None };
        }

        /// <summary>
        /// True only for a valid key, which this check never finds.
        /// </summary>
        public static bool KeyIsValid(int productId, string customerName, string productKey)
        {
            return VerifyKey(productId, customerName, productKey).IsValid;
        }
    }
}
