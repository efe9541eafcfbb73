using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.ViewModels
{
    /// <summary>
    /// One user's logons on one day, counted in two-hour buckets (the login chart's grid row).
    /// </summary>
    public class UserLoginRowViewModel
    {
        public string SDate { get; set; }
        public DateTime Date { get; set; }
        public string FullName { get; set; }
        public int H00 { get; set; }
        public int H02 { get; set; }
        public int H04 { get; set; }
        public int H06 { get; set; }
        public int H08 { get; set; }
        public int H10 { get; set; }
        public int H12 { get; set; }
        public int H14 { get; set; }
        public int H16 { get; set; }
        public int H18 { get; set; }
        public int H20 { get; set; }
        public int H22 { get; set; }
    }
}
