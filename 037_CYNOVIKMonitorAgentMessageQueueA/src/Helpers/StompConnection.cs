/*
 * Opens a TCP connection, logs in with CONNECT, then exchanges frames in order over the same
 * stream. Send writes one whole frame, and ReadFrame reads exactly one, using ReadLine for the
 * command and headers and a byte loop for the body. Reads block up to the receive timeout, which
 * TryReadFrame turns into a false result that callers use to stop reading. Dispose sends
 * DISCONNECT and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Helpers
{
    /// <summary>
    /// A STOMP 1.1 connection to an ActiveMQ broker, the protocol ActiveMQHelper talks: frames
    /// are a command line, header lines, a blank line and a body ended by a NUL byte.
    /// </summary>
    public class StompConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;

        public StompConnection(string host, int port, string user, string password, int timeoutMilliseconds = 10000)
        {
            // Both timeouts default to 10 seconds; when a receive times out, the stream read
            // throws IOException.
            _client = new TcpClient(host, port) { ReceiveTimeout = timeoutMilliseconds, SendTimeout = timeoutMilliseconds };
            _stream = _client.GetStream();

            var headers = new Dictionary<string, string> { { "accept-version", "1.1" }, { "host", host } };
            // Credentials are sent only for a non-null user, and a null password is sent as an
            // empty passcode.
            if (user != null)
            {
                headers.Add("login", user);
                headers.Add("passcode", password ?? string.Empty);
            }

            Send("CONNECT", headers);
            var connected = ReadFrame();
            // ReadFrame already throws for an ERROR frame, so this catches any other reply to
            // CONNECT.
            if (connected.Command != "CONNECTED")
            {
                throw new InvalidOperationException($"The broker refused the connection: {connected.Header("message")} {connected.BodyText}");
            }
        }

        public void Send(string command, Dictionary<string, string> headers, string body = "")
        {
            var frame = new StringBuilder(command).Append('\n');
            foreach (var header in headers)
            {
                // Header values are escaped, so a colon or newline in them cannot split the header
                // line.
                frame.Append(header.Key).Append(':').Append(Escape(header.Value)).Append('\n');
            }

            // The body is sent as text and ended by the NUL byte; no content-length header is
            // written.
            frame.Append('\n').Append(body).Append('\0');
            var bytes = Encoding.UTF8.GetBytes(frame.ToString());
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next frame; heart-beat newlines between frames are skipped. An ERROR frame throws.
        /// </summary>
        public StompFrame ReadFrame()
        {
            var line = ReadLine();
            // Empty lines before a command are heart-beats and are skipped.
            while (line.Length == 0)
            {
                line = ReadLine();
            }

            var frame = new StompFrame { Command = line };
            while ((line = ReadLine()).Length > 0)
            {
                // The key ends at the first colon, so the value may hold further colons.
                var colon = line.IndexOf(':');
                var key = line.Substring(0, colon);
                // When a header repeats, the first value is kept.
                if (!frame.Headers.ContainsKey(key))
                {
                    frame.Headers.Add(key, Unescape(line.Substring(colon + 1)));
                }
            }

            var body = new MemoryStream();
            int b;
            // The body ends at the first NUL byte, or where the stream ends and ReadByte returns
            // -1.
            while ((b = _stream.ReadByte()) > 0)
            {
                body.WriteByte((byte)b);
            }

            frame.Body = body.ToArray();

            // The whole ERROR frame is read first, so its body can go into the exception text.
            if (frame.Command == "ERROR")
            {
                throw new InvalidOperationException($"ActiveMQ error: {frame.Header("message")} {frame.BodyText}");
            }

            return frame;
        }

        /// <summary>
        /// Applies to the reads that follow; EnumerateQueues lowers it to one second to wait out
        /// its replies.
        /// </summary>
        public void SetReceiveTimeout(int milliseconds)
        {
            _client.ReceiveTimeout = milliseconds;
        }

        /// <summary>
        /// The next frame, or false when none comes within the receive timeout.
        /// </summary>
        public bool TryReadFrame(out StompFrame frame)
        {
            // EndOfStreamException is an IOException, so a closed connection also gives false; an
            // ERROR frame still throws.
            try
            {
                frame = ReadFrame();
                return true;
            }
            catch (IOException)
            {
                frame = null;
                return false;
            }
        }

        private string ReadLine()
        {
            var line = new MemoryStream();
            int b;
            while ((b = _stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new EndOfStreamException("The broker closed the connection");
                // Carriage returns are dropped, so CRLF and LF line ends read alike. Bytes are
                // collected first and decoded together, so multi-byte UTF-8 characters stay whole.
                if (b != '\r') line.WriteByte((byte)b);
            }

            return Encoding.UTF8.GetString(line.ToArray());
        }

        private static string Escape(string value)
        {
            // The backslash is doubled first, so the backslashes added for colon and newline are
            // not doubled again; for example, a:b becomes a\cb.
            return value.Replace("\\", "\\\\").Replace(":", "\\c").Replace("\n", "\\n");
        }

        private static string Unescape(string value)
        {
            return value.Replace("\\c", ":").Replace("\\n", "\n").Replace("\\\\", "\\");
        }

        public void Dispose()
        {
            // A DISCONNECT that fails on a broken stream is ignored, so the socket is still
            // closed.
            try
            {
                Send("DISCONNECT", new Dictionary<string, string>());
            }
            catch (IOException)
            {
            }

            _client.Close();
        }
    }
}
