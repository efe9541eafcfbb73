/*
 * Records a connector's name, protocol and two lifecycle flags through pass-through properties; a
 * new instance has null strings and both flags false.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models.Data
{
    

public class MuleConnector
{

        private string name;

        /// <summary>
        /// Stored as given, with no check against any list of protocols.
        /// </summary>
        private string protocol;

        private bool started;

        /// <summary>
        /// Independent of started: setting Disposed to true does not clear Started, so both may be
        /// true together.
        /// </summary>
        private bool disposed;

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

        public string Protocol
        {

                get
                {
                        return this.protocol;
                }
                set
                {
                        this.protocol = value;
                }

        }

        public bool Started
        {

                get
                {
                        return this.started;
                }
                set
                {
                        this.started = value;
                }

        }
        
        public bool Disposed
        {

                get
                {
                        return this.disposed;
                }
                set
                {
                        this.disposed = value;
                }

        }
}
}
