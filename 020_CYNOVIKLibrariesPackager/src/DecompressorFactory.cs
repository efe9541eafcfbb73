/*
 * Provides one shared IDecompress chosen by the MessageDecompressor app setting.
 */
using System;
using System.Configuration;

namespace CYNOVIK.Libraries.Packager
{
  /// <summary>
  /// Retrievs a decompressor instance
  /// </summary>
  public class DecompressorFactory
  {
      /// <summary>
      /// The setting is read once, when the type initializes.
      /// </summary>
      private static readonly string config = ConfigurationManager.AppSettings["MessageDecompressor"];
      private static IDecompress decompressor = null; 
    /// <summary>
    /// Global Decompressor for files and database retrieval
    /// </summary>
    public static IDecompress Decompressor
    {
      get
      {
        // The instance is created on first access and reused afterwards; a failed check caches
        // nothing, so it throws again on each access.
        if (decompressor == null)
        {
          if (string.IsNullOrEmpty(config))
          {
            string exceptionMessage = "MessageDecompressor setting is missing in AppSettings configuration.";
            throw new InvalidOperationException(exceptionMessage);
          }

          // The comparison ignores case, so "BizTalk" also throws.
          if (config.ToLower() == "biztalk")
          {
              throw new NotImplementedException("The BizTalk decompressor is no longer implemented as a part in the default Gallerel binaries");
          }

          // Any other non-empty value selects the DTA-spy decompressor.
          decompressor = new DTASpyDecompressor();
        }

        return decompressor;
      }
    }
  }
}
