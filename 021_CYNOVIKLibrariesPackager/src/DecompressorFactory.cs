namespace CYNOVIK.Libraries.Packager
{
    using System;
    using System.Configuration;
    using System.Diagnostics;

    public class DecompressorFactory
    {
        /// <summary>
        /// Read once, when the type is initialized, so a changed setting needs a process restart.
        /// </summary>
        private static readonly string config = ConfigurationManager.AppSettings["MessageDecompressor"];
        /// <summary>
        /// Returns proper instance of IDecompress according with value of 
        /// MessageDecompressor key of Application Configuration File.
        /// It could be [DTASpy] or [BizTalk].
        /// </summary>
        public static IDecompress GetDecompressor()
        {
            // A missing or empty setting is traced and then thrown.
            if (string.IsNullOrEmpty(config))
            {
                string message = "MessageDecompressor setting is missing in AppSettings configuration.";
                Trace.WriteLine(message);
                throw new InvalidOperationException(message);
            }

            // Compared case-insensitively. Any other non-empty value selects DTASpy.
            if (config.ToLower() == "biztalk") return new BizTalkDecompressor();
            return new DTASpyDecompressor();
        }
    }
}
