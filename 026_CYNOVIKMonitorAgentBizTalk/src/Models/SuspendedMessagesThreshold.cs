/*
 * Holds a warning limit and an error limit as two plain settable integers, shaped like the other
 * threshold classes but a separate type.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class SuspendedMessagesThreshold
    {
        /// <summary>
        /// Both default to 0 until set.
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
