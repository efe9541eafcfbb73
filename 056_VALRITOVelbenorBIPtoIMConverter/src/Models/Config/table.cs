/*
 * Model type with no members.
 */
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    public class table
    {
    }
}
