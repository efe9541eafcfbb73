/*
 * One message body waiting to be processed, held as SQL binary data with an optional size and a
 * fragment flag.
 */
using System.Data.SqlTypes;

namespace CYNOVIK.Libraries.Model.Log.MessageProcessing
{
    public class BodyToProcess
    {
        public int BodyId { get; set; }
        public bool IsFragmented { get; set; }
        public long? Size { get; set; }
        public SqlBinary Body { get; set; }
    }
}
