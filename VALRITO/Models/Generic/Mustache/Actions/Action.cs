using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.Mustache.Fields;

namespace VALRITO.Models.Generic.Mustache.Actions
{
    /// <summary>
    /// An action a service offers on its resources, listed as the Data of a collection item: the
    /// operation the client calls (Name, with the HTTP Method), the text it shows, and the fields
    /// the client sends with it.
    /// </summary>
    public class Action
    {
        public Guid ActionId { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Method { get; set; }

        public List<Field> Fields { get; set; }
    }
}
