using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    /// <summary>
    /// This is a shortcut class to be used when interacting with an Information Manager system.
    /// </summary>
    public class ApiCollection
    {
        /// <summary>
        /// Enables clients to get data from Information Manager by sending a single text-based request
        /// </summary>
        [Required]
        public Collection Collection { get; set; }

        /// <summary>
        /// Converts a collections to a specified object. This method uses the object template to cast
        /// to the requested object
        /// </summary>
        /// <typeparam name="T">The type to convert the collection to</typeparam>
        /// <returns>The converted object</returns>
        public T ToObject<T>()
        {
            // For callers that want only the data, the paging information is discarded.
            Pagination dummy;
            return ToObject<T>(out dummy);
        }

        /// <summary>
        /// Converts a collections to a specified object. This method uses the object template to cast
        /// to the requested object
        /// </summary>
        /// <typeparam name="T">The type to convert the collection to</typeparam>
        /// <param name="pagination">The collection pagination information</param>
        /// <returns>A list of objects</returns>
        public T ToObject<T>(out Pagination pagination)
        {
            // A generic T, for example List<User>, is treated as a list. Every item's Data is
            // gathered and the whole list is converted in one step.
            var tType = typeof(T);
            if (tType.IsGenericType)
            {
                //collection of items

                var list = new List<object>();
                // An empty Items list serializes as "[]" and so gives an empty result.
                Collection.Items.ForEach(x => list.Add(x.Data));
                pagination = Collection.Pagination;
                // Serializing and then deserializing converts loosely typed Data, such as a
                // JObject produced by an earlier read, into T. T must therefore be
                // JSON-compatible.
                var json = JsonConvert.SerializeObject(list);
                return JsonConvert.DeserializeObject<T>(json);
                          
            }
            else
            {
                // A non-generic T needs exactly one item. Zero or several items return default(T)
                // without an error, for example null for classes and false for bool.
                if (Collection.Items != null && Collection.Items.Count == 1)
                {
                    pagination = Collection.Pagination;
                    return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(Collection.Items.FirstOrDefault().Data));
                }
                else
                {
                    pagination = Collection.Pagination;
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Reads a single-item response as a bool. The result is also false when the collection
        /// does not hold exactly one item.
        /// </summary>
        public bool ToBolean()
        {
            Pagination pagination;
            return ToObject<bool>(out pagination);
        }
    }
}
