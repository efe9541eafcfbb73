/*
 * Round-trips message bodies and context through DTASpyCompressor and the decompressor
 * DecompressorFactory supplies, for both the compressor's own context format and the native format
 * of DtaSpy's context writer. The boolean passed to DecompressContext tells it which of the two
 * formats it reads, and reading refuses value types outside an allowed set.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace CYNOVIK.Libraries.Packager.Tests
{
    public class PackagerTests
    {
        [Fact]
        public void StoredMessageBodyRoundTripsThroughTheConfiguredDecompressor()
        {
            // Larger than one part block, so the body spans several blocks.
            var text = string.Concat(Enumerable.Range(0, 20000).Select(i => "line " + i + "\n"));
            // The text runs to about two hundred thousand characters.
            var stored = new DTASpyCompressor().CompressMessage(Encoding.UTF8.GetBytes(text));

            Assert.True(stored.Length < text.Length);
            Assert.Equal(text, DecompressorFactory.Decompressor.DecompressMessage(stored));
            // The stream reports the uncompressed length, which equals text.Length because ASCII
            // text has one UTF-8 byte per character.
            Assert.Equal(text.Length, ((DtaSpy.BizTalkMessagePartStream)DecompressorFactory.Decompressor.DecompressMessageStream(stored)).UncompressedLength);
            // An empty stored body reads back as an empty string.
            Assert.Equal(string.Empty, DecompressorFactory.Decompressor.DecompressMessage(new byte[0]));
        }

        [Fact]
        public void CompressedContextRoundTrips()
        {
            var context = new Dictionary<string, object>
            {
                { "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType", "urn:a#Order" },
                { "IM.DefaultProperties/1.0#LogStatusId", 3 },
            };

            var stored = new DTASpyCompressor().CompressContext(context);
            // True selects the compressor's own context format.
            var read = DecompressorFactory.Decompressor.DecompressContext(new SqlBinary(stored), true);

            Assert.Equal(context, read);
            // A null SqlBinary gives an empty dictionary, not an exception.
            Assert.Empty(DecompressorFactory.Decompressor.DecompressContext(SqlBinary.Null, true));
        }

        [Fact]
        public void CompressedContextWithATypeOutsideTheAllowedSetIsRefused()
        {
            var stored = new DTASpyCompressor().CompressContext(new Dictionary<string, object> { { "v", new Version(1, 2) } });

            // Writing the Version succeeds; only reading refuses it with SerializationException.
            Assert.Throws<SerializationException>(() => DecompressorFactory.Decompressor.DecompressContext(new SqlBinary(stored), true));
        }

        [Fact]
        public void NativeContextIsReadAsNamespaceHashName()
        {
            var ms = new System.IO.MemoryStream();
            using (var writer = new DtaSpy.BizTalkContextWriter(ms))
            {
                writer.WriteContext(new[] { new DtaSpy.BizTalkContextProperty { Name = "MessageType", Namespace = "http://schemas.microsoft.com/BizTalk/2003/system-properties", Value = "urn:a#Order" } });
            }

            // False selects the native format; the bytes are taken after the writer's using block
            // has ended.
            var read = DecompressorFactory.Decompressor.DecompressContext(new SqlBinary(ms.ToArray()), false);

            // Each key is read as the namespace, a '#', then the property name.
            Assert.Equal("urn:a#Order", read["http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType"]);
        }
    }
}
