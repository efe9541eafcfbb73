/*
 * Presents one message's body as a single stream built from numbered parts. Each part is fetched
 * through MessageManager.GetMessageBody for the message id and log database, copied fully into
 * memory and added to Size. GetMessageBodyStream drains the whole stream into a MemoryStream and
 * rewinds it so a reader starts at the first byte.
 */
using System;
using System.IO;

using VALRITO.Libraries.Common.Streams;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    public class MessageDataPartStream : MultiStream
    {
        private readonly Guid messageId;
        private readonly MessageManager messageManager;
        private readonly LogDatabase logDatabase;

        public long Size { get; private set; }

        public MessageDataPartStream(string connectionString, Guid messageId, string domainUser, LogDatabase logDatabase)
        {
            this.messageId = messageId;
            this.messageManager = new MessageManager(connectionString, domainUser);
            this.logDatabase = logDatabase;
        }

        public StreamReader GetMessageBodyStream()
        {
            var memStream = new MemoryStream();
            byte[] buffer = new byte[1024]; // 1KB  
            while (true)
            {
                // Reading continues until a call returns 0. That final zero-length write adds
                // nothing, and the loop stops right after it.
                int cnt = Read(buffer, 0, buffer.Length);
                memStream.Write(buffer, 0, cnt);
                if (cnt == 0)
                    break;

            }
            memStream.Seek(0, SeekOrigin.Begin);
            return new StreamReader(memStream);     
        }

        public override StreamReader ReadDataPart(int dataPartIndex)
        {
            var messageBodyResult = messageManager.GetMessageBody(messageId, dataPartIndex, logDatabase);
            // When GetMessageBody has nothing for this index, the method returns null rather than
            // an empty reader.
            if (messageBodyResult == null)
                return null;

            return new StreamReader(ReadFully(messageBodyResult.BaseStream));
        }

        private MemoryStream ReadFully(Stream input)
        {
            byte[] buffer = new byte[1024]; // 1KB  
            int cnt;
            MemoryStream ms = new MemoryStream();
            while ((cnt = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, cnt);
            }

            // Size grows by each part as that part is read. Until the stream is fully consumed, it
            // covers only the parts read so far.
            this.Size += ms.Length;
            return ms;   
        }
    }
}
