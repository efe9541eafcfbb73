/*
 * Describes one endpoint: its name, address, a component name, direction flags, a connection flag
 * and an exchange pattern, each kept in a private field behind a property that reads or writes it
 * without checks.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models.Data
{
    

public class MuleEndPoint
{

        private string name;

        private string address;

        /// <summary>
        /// Held as text, not as a reference to another object.
        /// </summary>
        private string componentName;

        /// <summary>
        /// Inbound and Outbound are two flags rather than one direction value, so an instance can
        /// be both, or neither, as it is when new.
        /// </summary>
        private bool inbound;

        private bool outbound;

        /// <summary>
        /// False on a new instance and changed only when a caller sets it.
        /// </summary>
        private bool connected;

        /// <summary>
        /// A plain string; no enum or check limits which patterns it can hold, and it is null until
        /// set.
        /// </summary>
        private string messageExchangePattern;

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

        public string Address
        {

                get
                {
                        return this.address;
                }
                set
                {
                        this.address = value;
                }

        }

        public string ComponentName
        {

                get
                {
                        return this.componentName;
                }
                set
                {
                        this.componentName = value;
                }

        }

        public bool Inbound
        {

                get
                {
                        return this.inbound;
                }
                set
                {
                        this.inbound = value;
                }

        }

        public bool Outbound
        {

                get
                {
                        return this.outbound;
                }
                set
                {
                        this.outbound = value;
                }

        }
        
        public bool Connected
        {

                get
                {
                        return this.connected;
                }
                set
                {
                        this.connected = value;
                }

        }

        public string MessageExchangePattern
        {

                get
                {
                        return this.messageExchangePattern;
                }
                set
                {
                        this.messageExchangePattern = value;
                }

        }
}
}
