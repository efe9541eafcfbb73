/*
 * Offers overridable compression of a stream and a context dictionary into SqlBinary; both base
 * versions return null.
 */
namespace CYNOVIK.Libraries.Packager
{
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;

    public class Compress
    {
        public virtual SqlBinary CompressMessage(Stream stream)
        {
            return null;
        }

        public virtual SqlBinary CompressContext(Dictionary<string, object> list)
        {
            return null;
        }
    }
}
