namespace CYNOVIK.Libraries.Model.Update
{
    /// <summary>
    /// Result returned once installation has run. Succeeded is false if any one component failed,
    /// so a partial install still reports failure; Output carries the text log of the run.
    /// </summary>
    public class InstallationOutput
    {
        /// <summary>
        /// True if all components installed correctly, false if any of them failed.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Output of the installation.
        /// </summary>
        public string Output { get; set; }
    }
}
