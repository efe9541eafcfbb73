/*
 * Records one application's name, optional start time and two state flags, each read and written
 * through a property that passes the value straight to its field.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models.Data
{
    

public class MuleApplication
{

        private string name;

        /// <summary>
        /// Nullable, so an unknown start time stays null instead of 0; a new instance has null
        /// here.
        /// </summary>
        private System.Nullable<long> startTime;

        private bool initialised;

        /// <summary>
        /// Initialised and Stopped are separate flags, so both can be true at once; nothing here
        /// orders them.
        /// </summary>
        private bool stopped;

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

        public System.Nullable<long> StartTime
        {

                get
                {
                        return this.startTime;
                }
                set
                {
                        this.startTime = value;
                }

        }

        public bool Initialised
        {

                get
                {
                        return this.initialised;
                }
                set
                {
                        this.initialised = value;
                }

        }
        
        public bool Stopped
        {

                get
                {
                        return this.stopped;
                }
                set
                {
                        this.stopped = value;
                }

        }
}
}
