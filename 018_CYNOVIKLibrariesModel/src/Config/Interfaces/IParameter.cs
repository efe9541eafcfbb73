/*
 * A key and value parameter with a data type and a description, all held as strings.
 */
using System;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IParameter
    {
        String Key { get; set; }
        String Value { get; set; }
        String DataType { get; set; }
        String Description { get; set; }
    }
}
