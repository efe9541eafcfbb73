/*
 * Declares a class with no fields, whose only member is an empty public parameterless constructor.
 */
namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class Values
    {
        public Values()
        {
        }
    }
}
