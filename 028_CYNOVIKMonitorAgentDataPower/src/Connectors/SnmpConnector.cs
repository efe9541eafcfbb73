/*
 * Receives SNMP traps from one appliance on a background thread and writes each one as a
 * notification row in the agent database. The constructor binds the trap port and starts the
 * thread at once, so traps can arrive before it returns. Stop closes the socket, which makes the
 * blocked receive throw and ends the loop. Each datagram goes to Store, which reads the numbered
 * values under NotificationOID and builds one of two row types. A datagram that fails to parse or
 * store is logged and skipped, and the loop goes on.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CYNOVIK.MonitorAgent.DataPower.DAL.Data;
using CYNOVIK.MonitorAgent.DataPower.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using log4net;

namespace CYNOVIK.MonitorAgent.DataPower.Connectors
{
    /// <summary>
    /// Listens on the appliance's trap port and keeps each notification it sends in the agent
    /// database: a log notification (with the object it concerns) in LogNotifications, one without
    /// an object in LogInternalNotifications. The notification's values stand under
    /// <see cref="NotificationOID"/>: .1 type, .2 severity, .3 object, .4 object name, .5 transaction id,
    /// .6 text, .7 domain, .8 event code.
    /// </summary>
    public class SnmpConnector
    {
        public static readonly string NotificationOID = DpStatus.Root + ".10";

        private static readonly ILog _log = LogManager.GetLogger(typeof(SnmpConnector));
        private readonly DataPowerSnmp _dataPower;
        private readonly ExtendedServiceSettings _settings;
        /// <summary>
        /// Bound on every local interface at TrapPort; if that port is already in use, the
        /// constructor throws.
        /// </summary>
        private readonly UdpClient _udp;
        private readonly Thread _thread;

        public SnmpConnector(DataPowerSnmp dataPower, ref ExtendedServiceSettings settings)
        {
            _dataPower = dataPower;
            _settings = settings;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, dataPower.TrapPort));
            // Being a background thread lets the process exit while this thread is still blocked
            // in Receive.
            _thread = new Thread(Listen) { IsBackground = true, Name = "Traps " + dataPower.Name };
            _thread.Start();
        }

        /// <summary>
        /// "80001F8880..." (hex, with or without separators) as bytes; null or empty gives none.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            // Every character that is not a hex digit is dropped first, so "0A-1b" and "0a1B" both
            // give the bytes 0x0A, 0x1B.
            var digits = new string((hex ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
            // Digits are taken in pairs and an odd last digit is left out: "ABC" gives the single
            // byte 0xAB.
            return Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
        }

        public void Stop()
        {
            // Closing the socket makes the pending Receive throw, which ends the listen loop.
            _udp.Close();
        }

        private void Listen()
        {
            while (true)
            {
                byte[] datagram;
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Blocks until a datagram arrives; the sender's address is filled in but never
                    // used.
                    datagram = _udp.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    // Either exception ends the thread for good, and no code shown here restarts
                    // it.
                    return;
                }
                catch (SocketException)
                {
                    return;
                }

                try
                {
                    // Only the first message parsed from the datagram is stored.
                    Store(MessageFactory.ParseMessages(datagram, 0, datagram.Length)[0].Pdu());
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Could not keep a notification from {0}", _dataPower.Name), ex);
                }
            }
        }

        private void Store(ISnmpPdu pdu)
        {
            // value(n) finds the variable whose OID prints as NotificationOID + "." + n and
            // returns its data as text, or null when the trap lacks that value. Each call scans
            // all the variables again.
            Func<int, string> value = column => pdu.Variables.Where(v => v.Id.ToString() == NotificationOID + "." + column).Select(v => v.Data.ToString()).FirstOrDefault();
            // A trap without a type value, or one that arrives while the appliance has no
            // DataPowerId yet, is dropped without logging.
            if (value(1) == null || !_dataPower.DataPowerId.HasValue)
            {
                return;
            }

            // int.Parse throws on a missing or non-numeric type or severity. Listen catches the
            // exception and logs it, and nothing is stored.
            var type = (DpNotificationType)int.Parse(value(1));
            var severity = (DpNotificationSeverity)int.Parse(value(2));
            var logNotificationsDataAccess = new LogNotificationsDataAccess(_settings.MonitorAgentConnectionString);
            // Values 3 and 4 are kept only in this branch; the other branch does not store
            // ObjectName even if the trap carries it.
            if (value(3) != null)
            {
                // LogDateTime is the agent's local time when the trap was stored, not a time taken
                // from the trap.
                logNotificationsDataAccess.Insert(new DpLogNotification
                {
                    DataPowerId = _dataPower.DataPowerId.Value, Type = type, Severity = severity, LogDateTime = DateTime.Now,
                    Object = value(3), ObjectName = value(4), TransId = value(5), Text = value(6), Domain = value(7), EventCode = value(8)
                });
            }
            else
            {
                logNotificationsDataAccess.Insert(new DpLogInternalNotification
                {
                    DataPowerId = _dataPower.DataPowerId.Value, Type = type, Severity = severity, LogDateTime = DateTime.Now,
                    TransId = value(5), Text = value(6), Domain = value(7), EventCode = value(8)
                });
            }
        }
    }
}
