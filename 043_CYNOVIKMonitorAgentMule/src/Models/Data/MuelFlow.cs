/*
 * Holds the counters and timing figures of one flow as a mutable record. Each private field is
 * exposed by a property whose getter returns it and whose setter overwrites it. Nothing in the
 * class computes, checks or links the figures, so whoever fills an instance must keep them
 * consistent. A new instance has null Name and Type and zero in every count.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models.Data
{
    

public class MuelFlow
{

        /// <summary>
        /// Null until set; the setter accepts any string, including an empty one.
        /// </summary>
        private string name;

        private string type;

        /// <summary>
        /// FatalErrors and ExecutionErrors are separate counts, and neither is added into the other
        /// here.
        /// </summary>
        private int fatalErrors;

        /// <summary>
        /// Stored as given, not derived: setting TotalProcessingTime to 300 and ProcessedEvents to
        /// 3 leaves this at 0 until a caller writes 100.
        /// </summary>
        private int averageProcessingTime;

        private int processedEvents;

        /// <summary>
        /// Sync, async and total received counts are independent fields, so TotalEventsReceived is
        /// not kept equal to SyncEventsReceived plus AsyncEventsReceived.
        /// </summary>
        private int syncEventsReceived;

        private int executionErrors;

        /// <summary>
        /// Both bounds start at 0, and nothing enforces MinProcessingTime &lt;= MaxProcessingTime
        /// or keeps the average between them.
        /// </summary>
        private int minProcessingTime;

        private int maxProcessingTime;

        private int asyncEventsReceived;

        /// <summary>
        /// An int like every counter here, so it cannot hold a sum above int.MaxValue; a caller
        /// accumulating into it must allow for that.
        /// </summary>
        private int totalProcessingTime;

        private int totalEventsReceived;

        public string Name
        {

                get
                {
                        return this.name;
                }
                set
                {
                        this.name = value;
                }

        }

        public string Type
        {

                get
                {
                        return this.type;
                }
                set
                {
                        this.type = value;
                }

        }
        
        public int FatalErrors
        {

                get
                {
                        return this.fatalErrors;
                }
                set
                {
                        this.fatalErrors = value;
                }

        }
        
        public int AverageProcessingTime
        {

                get
                {
                        return this.averageProcessingTime;
                }
                set
                {
                        this.averageProcessingTime = value;
                }

        }
        
        public int ProcessedEvents
        {

                get
                {
                        return this.processedEvents;
                }
                set
                {
                        this.processedEvents = value;
                }

        }
        
        public int SyncEventsReceived
        {

                get
                {
                        return this.syncEventsReceived;
                }
                set
                {
                        this.syncEventsReceived = value;
                }

        }
        
        public int ExecutionErrors
        {

                get
                {
                        return this.executionErrors;
                }
                set
                {
                        this.executionErrors = value;
                }

        }
        
        public int MinProcessingTime
        {

                get
                {
                        return this.minProcessingTime;
                }
                set
                {
                        this.minProcessingTime = value;
                }

        }
        
        public int MaxProcessingTime
        {

                get
                {
                        return this.maxProcessingTime;
                }
                set
                {
                        this.maxProcessingTime = value;
                }

        }
        
        public int AsyncEventsReceived
        {

                get
                {
                        return this.asyncEventsReceived;
                }
                set
                {
                        this.asyncEventsReceived = value;
                }

        }
        
        public int TotalProcessingTime
        {

                get
                {
                        return this.totalProcessingTime;
                }
                set
                {
                        this.totalProcessingTime = value;
                }

        }
        
        /// <summary>
        /// Like the other properties, setting this has no side effects, so it does not change the
        /// sync or async counts.
        /// </summary>
        public int TotalEventsReceived
        {

                get
                {
                        return this.totalEventsReceived;
                }
                set
                {
                        this.totalEventsReceived = value;
                }

        }
}
}
