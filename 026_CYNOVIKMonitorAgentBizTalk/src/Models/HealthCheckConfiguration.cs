/*
 * Groups three health-check settings, each a separate class carrying its own warning and error
 * integer limits. HealthCheckConfiguration only holds one reference to each, and a limit is read
 * through the matching property, such as OrphanedInstances.WarningThreshold. Nothing here
 * computes, compares or validates values.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class HealthCheckConfiguration
    {
        /// <summary>
        /// These reference fields stay null until assigned, so reading a nested limit through an
        /// unset property throws NullReferenceException.
        /// </summary>
        private OrphanedInstances _orphanedInstances;
        private MessagesWithNegativeRefCount _messagesWithNegativeRefCount;
        private MessagesWithoutRefCount _messagesWithoutRefCount;

        public OrphanedInstances OrphanedInstances
        {
            get
            {
                return _orphanedInstances;
            }
            set
            {
                _orphanedInstances = value;
            }
        }
        public MessagesWithNegativeRefCount MessagesWithNegativeRefCount
        {
            get
            {
                return _messagesWithNegativeRefCount;
            }
            set
            {
                _messagesWithNegativeRefCount = value;
            }
        }
        public MessagesWithoutRefCount MessagesWithoutRefCount
        {
            get
            {
                return _messagesWithoutRefCount;
            }
            set
            {
                _messagesWithoutRefCount = value;
            }
        }
    }

    /// <summary>
    /// Shares its shape with the two classes below but is a distinct type, so none of them can be
    /// assigned to another's property.
    /// </summary>
    public class OrphanedInstances
    {
        /// <summary>
        /// Defaults to 0, and any int is stored as given, with no ordering enforced between the
        /// warning and error values.
        /// </summary>
        private int _warningThreshold;
        private int _errorThreshold;

        public int WarningThreshold
        {
            get
            {
                return _warningThreshold;
            }
            set
            {
                _warningThreshold = value;
            }
        }

        public int ErrorThreshold
        {
            get
            {
                return _errorThreshold;
            }
            set
            {
                _errorThreshold = value;
            }
        }
    }

    public class MessagesWithNegativeRefCount
    {
        /// <summary>
        /// These have the same unchecked defaults of 0 as the other threshold pairs.
        /// </summary>
        private int _warningThreshold;
        private int _errorThreshold;

        public int WarningThreshold
        {
            get
            {
                return _warningThreshold;
            }
            set
            {
                _warningThreshold = value;
            }
        }

        public int ErrorThreshold
        {
            get
            {
                return _errorThreshold;
            }
            set
            {
                _errorThreshold = value;
            }
        }
    }

    public class MessagesWithoutRefCount
    {
        /// <summary>
        /// As above, each starts at 0 and accepts any int.
        /// </summary>
        private int _warningThreshold;
        private int _errorThreshold;

        public int WarningThreshold
        {
            get
            {
                return _warningThreshold;
            }
            set
            {
                _warningThreshold = value;
            }
        }

        public int ErrorThreshold
        {
            get
            {
                return _errorThreshold;
            }
            set
            {
                _errorThreshold = value;
            }
        }
    }
}
