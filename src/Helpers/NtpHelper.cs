using System;
using System.Configuration;
using System.Net.Sockets;
using System.Threading.Tasks;
using NLog;

namespace SeldeRo.Helpers
{
    /// <summary>
    /// Asks the time server named by the NtpServer and NtpPort settings for the time (SNTP).
    /// </summary>
    public static class NtpHelper
    {
        private const int TimeoutMilliseconds = 3000;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static Logger log = LogManager.GetCurrentClassLogger();
        private static readonly string server = ConfigurationManager.AppSettings["NtpServer"] ?? "pool.ntp.org";
        private static readonly int port = int.Parse(ConfigurationManager.AppSettings["NtpPort"] ?? "123");

        /// <summary>
        /// The callback gets the server's time in UTC, or DateTime.MinValue when there is no
        /// answer.
        /// </summary>
        public static Task GetTimeAsync(Action<DateTime> callback)
        {
            return Task.Run(() => callback(GetTime()));
        }

        private static DateTime GetTime()
        {
            try
            {
                var request = new byte[48];
                request[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)

                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = TimeoutMilliseconds;
                    udp.Connect(server, port);
                    udp.Send(request, request.Length);
                    System.Net.IPEndPoint remote = null;
                    byte[] answer = udp.Receive(ref remote);
                    if (answer.Length < 48) return DateTime.MinValue;

                    // The transmit timestamp: big-endian seconds and fraction since 1900.
                    ulong seconds = ReadUInt32(answer, 40);
                    ulong fraction = ReadUInt32(answer, 44);
                    return NtpEpoch.AddMilliseconds(seconds * 1000 + fraction * 1000 / 0x100000000UL);
                }
            }
            catch (Exception e)
            {
                log.Debug("[NTP] No time from the time server: " + e.Message);
                return DateTime.MinValue;
            }
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }
    }
}
