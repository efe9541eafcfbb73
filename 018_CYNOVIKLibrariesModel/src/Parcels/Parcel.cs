/*
 * Groups loosely typed items of one parcel type with the parcel types it depends on, and converts
 * the items to a typed result through a JSON round trip.
 */
using CYNOVIK.Libraries.Model.Parcels.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Parcels
{
    public class Parcel
    {
        public Parcel() { Items = new List<object>(); }
        /// <summary>
        /// Only this constructor creates Dependencies; the parameterless one leaves it null.
        /// </summary>
        public Parcel(ParcelType ParcelTypeId) { Items = new List<object>(); Dependencies = new List<ParcelType>(); this.ParcelTypeId = ParcelTypeId; }

        public ParcelType ParcelTypeId { get; set; }
        public string ParcelTypeName { get { return Enum.GetName(typeof(ParcelType), this.ParcelTypeId); } }
        public List<object> Items { get; set; }
        public List<ParcelType> Dependencies { get; set; }

        // ReSharper disable once InconsistentNaming
        [JsonIgnore]
        public int Count { get { return this.Items != null ? this.Items.Count : 0; } }
        /// <summary>
        /// When T is generic, such as List&lt;Foo&gt;, all items are serialized as one JSON array
        /// and deserialized into T. Otherwise, only a single item is converted, and zero or several
        /// items return default(T): with two items and a class Foo, the result is null.
        /// </summary>
        public T ToObject<T>()
        {

            // If an array (or list), is expected
            if (typeof (T).IsGenericType)
            {
                var myArray = new List<object>();
                Items.ForEach(x => myArray.Add(x));
                return JsonConvert.DeserializeObject<T>( JsonConvert.SerializeObject(myArray));
            }

            return (this.Items != null && this.Items.Count ==1)
                       ? JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this.Items.FirstOrDefault()))
                       : default(T);
        }


    }
}
