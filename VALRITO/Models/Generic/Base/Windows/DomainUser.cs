using System;
using Newtonsoft.Json;

namespace VALRITO.Models.Generic.Base.Windows
{
    /// <summary>
    /// A Windows account written "DOMAIN\User" (or just "User"). It converts to and from its text,
    /// so settings files hold it as a plain JSON string.
    /// </summary>
    [JsonConverter(typeof(DomainUserJsonConverter))]
    public class DomainUser
    {
        private readonly string _value;

        public DomainUser(string value)
        {
            _value = value ?? string.Empty;
        }

        /// <summary>
        /// The part before the backslash; empty when there is none.
        /// </summary>
        public string GetDomain()
        {
            var index = _value.IndexOf('\\');
            return index < 0 ? string.Empty : _value.Substring(0, index);
        }

        /// <summary>
        /// The part after the backslash, or the whole text when there is none.
        /// </summary>
        public string GetUser()
        {
            var index = _value.IndexOf('\\');
            return index < 0 ? _value : _value.Substring(index + 1);
        }

        public override string ToString()
        {
            return _value;
        }

        public static implicit operator string(DomainUser domainUser)
        {
            return domainUser == null ? null : domainUser._value;
        }

        public static implicit operator DomainUser(string value)
        {
            return value == null ? null : new DomainUser(value);
        }
    }
}
