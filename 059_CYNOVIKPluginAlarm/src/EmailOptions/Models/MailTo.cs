/*
 * Holds one recipient address and serializes as an object with an Address property.
 */
namespace CYNOVIK.Plugin.Alarm.EmailOptions.Models
{
    public class MailTo
    {
        public string Address { get; set; }
    }
}
