using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Actions
{
    /// <summary>
    /// Tracking values for one item, compared by the comparers below.
    /// </summary>
    public class TrackingSettings
    {
        public Guid Id { get; set; }
        public int NewTracking { get; set; }
        public int CurrentTracking { get; set; }
    }

    /// <summary>
    /// Equality by Id alone, for matching settings regardless of their tracking values.
    /// </summary>
    public class TrackingSettings_Id_Comparer : IEqualityComparer<TrackingSettings>
    {
        public bool Equals(TrackingSettings x, TrackingSettings y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null or the Ids are different.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the Ids are equal.
            return x.Id == y.Id;
        }

        /// <summary>
        /// Hashes only Id, in line with Equals; a null obj here throws instead of returning 0 as
        /// the other comparers do.
        /// </summary>
        public int GetHashCode(TrackingSettings obj)
        {
            //Get hash code for the Id field.
            return obj.Id.GetHashCode();
        }
    }

    /// <summary>
    /// Two settings are equal only when both Id and NewTracking match.
    /// </summary>
    public class TrackingSettings_New_Comparer : IEqualityComparer<TrackingSettings>
    {
        // Settings are equal if their ids and new tracking values are equal.
        public bool Equals(TrackingSettings x, TrackingSettings y)
        {

            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null or Ids and Tracking are different.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the Ids and NewTracking are equal.
            return x.Id == y.Id && x.NewTracking == y.NewTracking;
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(TrackingSettings obj)
        {
            // Null hashes to 0, in line with Equals treating two nulls as equal.
            if (obj != null)
            {
                // Get hash code for the Id field.
                int hashCode = obj.Id.GetHashCode();
                // Calculate the hash code for the TrackingSettings.
                hashCode = (hashCode * 0x1000193) ^ obj.NewTracking.GetHashCode();

                return hashCode;
            }
            else
                return 0;
        }
    }

    /// <summary>
    /// Two settings are equal only when both Id and CurrentTracking match.
    /// </summary>
    public class TrackingSettings_Current_Comparer : IEqualityComparer<TrackingSettings>
    {
        // Settings are equal if their ids and current tracking values are equal.
        public bool Equals(TrackingSettings x, TrackingSettings y)
        {

            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null or Ids and Tracking are different.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the Ids and CurrentTracking are equal.
            return x.Id == y.Id && x.CurrentTracking == y.CurrentTracking;
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(TrackingSettings obj)
        {
            // Null hashes to 0, in line with Equals treating two nulls as equal.
            if (obj != null)
            {
                // Get hash code for the Id field.
                int hashCode = obj.Id.GetHashCode();
                // Calculate the hash code for the TrackingSettings.
                hashCode = (hashCode * 0x1000193) ^ obj.CurrentTracking.GetHashCode();

                return hashCode;
            }
            else
                return 0;
        }
    }
}
