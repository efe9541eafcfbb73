/*
 * Holds whether a source is alive and the time of its last ping.
 */
using System;

namespace CYNOVIK.Libraries.Model.Api.v1_0 {
    public class SourceStatus {
        public SourceStatus() {
        }

        public bool IsAlive { get; set; }
        public DateTime LastPing { get; set; }
    }
}
