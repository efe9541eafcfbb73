/*
 * Holds a warning limit and an error limit as two plain settable integers with no logic.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class ActiveInstancesThreshold
    {
        /// <summary>
        /// Both start at 0, and the setters accept any int unchecked, so warning may exceed error.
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
