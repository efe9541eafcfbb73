/*
 * Bundles a list of parcels with details of their source, a description and creation audit data;
 * the constructor starts Data as an empty list.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Parcels
{
    public class Pallet
    {
        public Pallet() { Data = new List<Parcel>(); }
        public List<Parcel> Data { get; set; }
        public string SourceVersion { get; set; }
        public string SourceEnvironment { get; set; }
        public string SourceCustomer { get; set; }
        public string Description { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        
    }
}
