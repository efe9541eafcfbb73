// Stand-in for Lextm.SharpSnmpLib (not served): SNMP messages over UDP as part 028 sends them:
// v1/v2c GetNext walks with a community, and v3 discovery and GetNext with the user-based security model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        Default,
        WithinSubtree
    }

    public interface ISnmpPdu
    {
        SnmpType TypeCode { get; }
        int RequestId { get; }
        int ErrorStatus { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        ISnmpPdu Pdu();
    }

    internal sealed class Pdu : ISnmpPdu
    {
        public SnmpType TypeCode { get; set; }
        public int RequestId { get; set; }
        public int ErrorStatus { get; set; }
        public IList<Variable> Variables { get; set; }

        public byte[] ToBytes()
        {
            return Ber.Tlv((byte)TypeCode, Ber.Tlv(0x02, Ber.Integer(RequestId)).Concat(Ber.Tlv(0x02, Ber.Integer(0))).Concat(Ber.Tlv(0x02, Ber.Integer(0)))
                .Concat(Ber.Sequence(Variables.Select(v => v.ToBytes()).ToArray())).ToArray());
        }

        public static Pdu Parse(byte tag, byte[] content)
        {
            var items = Ber.Items(content);
            if ((SnmpType)tag == SnmpType.TrapV1Pdu)
            {
                // enterprise, agent address, generic and specific trap, time stamp, then the variables.
                items = new List<Tuple<byte, byte[]>> { items[3], Tuple.Create((byte)0x02, new byte[] { 0 }), items[2], items[5] };
            }
            // A v1 trap reads here as a PDU whose RequestId is the specific trap code, whose
            // ErrorStatus is always 0 and whose variables are the trap's bindings; the library
            // instead gives a trap PDU its own enterprise, agent address and trap fields.
            return new Pdu
            {
                TypeCode = (SnmpType)tag,
                RequestId = (int)Ber.ToInteger(items[0].Item2),
                ErrorStatus = (int)Ber.ToInteger(items[1].Item2),
                Variables = Ber.Items(items[3].Item2).Select(vb => Ber.Items(vb.Item2))
                    .Select(vb => new Variable(ObjectIdentifier.Decode(vb[0].Item2), Ber.ToData(vb[1].Item1, vb[1].Item2))).ToList()
            };
        }
    }

    /// <summary>A received message; for v3 also the engine data the next request must carry.</summary>
    public class ReportMessage : ISnmpMessage
    {
        private readonly Pdu _pdu;

        internal ReportMessage(VersionCode version, Pdu pdu, byte[] engineId, int engineBoots, int engineTime)
        {
            Version = version;
            _pdu = pdu;
            EngineId = engineId;
            EngineBoots = engineBoots;
            EngineTime = engineTime;
        }

        public VersionCode Version { get; }
        public ISnmpPdu Pdu() => _pdu;
        internal byte[] EngineId { get; }
        internal int EngineBoots { get; }
        internal int EngineTime { get; }
    }

    public static class Messenger
    {
        private static int _messageId = Environment.TickCount & 0xFFFF;
        private static int _requestId = Environment.TickCount & 0xFFFF;

        public static int NextMessageId => Interlocked.Increment(ref _messageId);
        public static int NextRequestId => Interlocked.Increment(ref _requestId);
        public static int MaxMessageSize => 65507;

        /// <summary>
        /// Walks the subtree under table with GetNext requests (v1/v2c), adding each variable to list;
        /// the count of variables found.
        /// </summary>
        public static Task<int> WalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, WalkMode mode)
        {
            return Task.Run(() =>
            {
                var prefix = table + ".";
                var next = table;
                int found = 0;
                while (true)
                {
                    var pdu = new Pdu { TypeCode = SnmpType.GetNextRequestPdu, RequestId = NextRequestId, Variables = new List<Variable> { new Variable(next) } };
                    var request = Ber.Sequence(Ber.Tlv(0x02, Ber.Integer((int)version)), community.ToBytes(), pdu.ToBytes());
                    var reply = Parse(Udp.Exchange(request, endpoint, 5000), null);
                    var variable = reply.Pdu().Variables.FirstOrDefault();
                    // Any non-zero error status ends this walk quietly with the count so far,
                    // while the library's walk ends on noSuchName but throws for other errors.
                    if (reply.Pdu().ErrorStatus != 0 || variable == null || variable.Data.TypeCode == SnmpType.EndOfMibView
                        || (mode == WalkMode.WithinSubtree && !variable.Id.ToString().StartsWith(prefix, StringComparison.Ordinal)))
                        return found;
                    list.Add(variable);
                    found++;
                    next = variable.Id;
                }
            });
        }

        public static Discovery GetNextDiscovery(SnmpType type) => new Discovery(type);

        /// <summary>Decodes a received message; v3 payloads are decrypted with privacy.</summary>
        internal static ReportMessage Parse(byte[] buffer, IPrivacyProvider privacy)
        {
            int offset = 0;
            var message = Ber.Items(Ber.Read(buffer, ref offset, out byte _));
            var version = (VersionCode)Ber.ToInteger(message[0].Item2);
            if (version != VersionCode.V3)
                return new ReportMessage(version, Pdu.Parse(message[2].Item1, message[2].Item2), null, 0, 0);

            var security = Ber.Items(Ber.Items(message[2].Item2)[0].Item2);
            var engineId = security[0].Item2;
            int boots = (int)Ber.ToInteger(security[1].Item2);
            int time = (int)Ber.ToInteger(security[2].Item2);
            var scoped = message[3];
            byte[] scopedBytes = scoped.Item1 == 0x04
                ? privacy.Decrypt(scoped.Item2, engineId, boots, time, security[5].Item2)
                : Ber.Tlv(scoped.Item1, scoped.Item2);
            int o = 0;
            var scopedItems = Ber.Items(Ber.Read(scopedBytes, ref o, out byte _));
            return new ReportMessage(version, Pdu.Parse(scopedItems[2].Item1, scopedItems[2].Item2), engineId, boots, time);
        }

        /// <summary>A v3 message of pdu for user, authenticated and encrypted as privacy says.</summary>
        internal static byte[] V3Message(int messageId, int maxSize, OctetString user, Pdu pdu, IPrivacyProvider privacy, byte[] engineId, int boots, int time, bool reportable)
        {
            var auth = privacy.AuthenticationProvider;
            byte flags = (byte)((auth.DigestLength > 0 ? 1 : 0) | (privacy.Encrypts ? 2 : 0) | (reportable ? 4 : 0));
            var scoped = Ber.Sequence(new OctetString(engineId).ToBytes(), OctetString.Empty.ToBytes(), pdu.ToBytes());
            byte[] privacyParameters;
            var payload = privacy.Encrypts ? new OctetString(privacy.Encrypt(scoped, engineId, boots, time, out privacyParameters)).ToBytes() : privacy.Encrypt(scoped, engineId, boots, time, out privacyParameters);

            Func<byte[], byte[]> build = authParameters => Ber.Sequence(
                Ber.Tlv(0x02, Ber.Integer(3)),
                Ber.Sequence(Ber.Tlv(0x02, Ber.Integer(messageId)), Ber.Tlv(0x02, Ber.Integer(maxSize)), new OctetString(new[] { flags }).ToBytes(), Ber.Tlv(0x02, Ber.Integer(3))),
                new OctetString(Ber.Sequence(new OctetString(engineId).ToBytes(), Ber.Tlv(0x02, Ber.Integer(boots)), Ber.Tlv(0x02, Ber.Integer(time)),
                    user.ToBytes(), new OctetString(authParameters).ToBytes(), new OctetString(privacyParameters).ToBytes())).ToBytes(),
                payload);

            var unsigned = build(new byte[auth.DigestLength]);
            return auth.DigestLength == 0 ? unsigned : build(auth.ComputeHash(unsigned, engineId));
        }
    }

    public static class MessageFactory
    {
        /// <summary>The message in a received datagram (v1/v2c; a v3 one only without privacy).</summary>
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length)
        {
            var bytes = buffer.Skip(index).Take(length).ToArray();
            return new List<ISnmpMessage> { Messenger.Parse(bytes, new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance)) };
        }
    }

    /// <summary>SNMPv3 engine discovery: an empty request the agent answers with a report naming its engine.</summary>
    public sealed class Discovery
    {
        private readonly SnmpType _type;

        internal Discovery(SnmpType type) { _type = type; }

        public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            var pdu = new Pdu { TypeCode = _type, RequestId = Messenger.NextRequestId, Variables = new List<Variable>() };
            var request = Messenger.V3Message(Messenger.NextMessageId, Messenger.MaxMessageSize, OctetString.Empty, pdu,
                new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance), new byte[0], 0, 0, true);
            return Messenger.Parse(Udp.Exchange(request, receiver, timeout), null);
        }
    }

    public sealed class GetNextRequestMessage
    {
        private readonly byte[] _bytes;
        private readonly IPrivacyProvider _privacy;

        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            var engine = (ReportMessage)report;
            _privacy = privacy;
            var pdu = new Pdu { TypeCode = SnmpType.GetNextRequestPdu, RequestId = requestId, Variables = variables };
            _bytes = Messenger.V3Message(messageId, maxMessageSize, userName, pdu, privacy, engine.EngineId, engine.EngineBoots, engine.EngineTime, true);
        }

        public Task<ISnmpMessage> GetResponseAsync(IPEndPoint receiver)
        {
            return Task.Run(() => (ISnmpMessage)Messenger.Parse(Udp.Exchange(_bytes, receiver, 30000), _privacy));
        }
    }

    internal static class Udp
    {
        public static byte[] Exchange(byte[] request, IPEndPoint receiver, int timeout)
        {
            using (var udp = new UdpClient(receiver.AddressFamily))
            {
                udp.Client.ReceiveTimeout = timeout;
                udp.Send(request, request.Length, receiver);
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The first datagram from any sender is returned as the reply, with no check of
                // its source or its IDs, and a receive timeout comes out as a SocketException; the
                // library's messaging throws when a reply's ID does not match the request's.
                return udp.Receive(ref from);
            }
        }
    }
}
