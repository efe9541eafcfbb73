/*
 * Holds an untyped fields object and an untyped values object together, so any shape can be
 * assigned, in a class marked serializable.
 */
using System;

namespace CYNOVIK.Libraries.Model.Api.v1_0
{
    [Serializable]
    public class FieldsValues
    {
        public object Fields { get; set; }
        public object Values { get; set; }
    }
}
