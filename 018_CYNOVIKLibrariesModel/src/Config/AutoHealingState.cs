namespace CYNOVIK.Libraries.Model.Config
{
    public enum AutoHealingState
    {
        /// <summary>
        /// IDLE is 0, so a new value starts as IDLE.
        /// </summary>
        IDLE,
        PENDING,
        SUCCESFUL,
        ERROR,

        /// <summary>
        /// The spellings the monitoring service uses for the same states.
        /// </summary>
        Success = SUCCESFUL,
        Failed = ERROR
    }
}
