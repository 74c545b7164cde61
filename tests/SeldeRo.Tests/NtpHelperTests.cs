/*
 * Tests NtpHelper.GetTimeAsync against a UDP responder on loopback that answers one request with a
 * fixed UTC time. The first query must return exactly that time. After the responder is closed,
 * nothing answers and the helper must report DateTime.MinValue.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SeldeRo.Helpers;
using Xunit;
using static SeldeRo.Tests.World;

namespace SeldeRo.Tests
{
    public class NtpHelperTests
    {
        /// <summary>
        /// Fails if the helper's task runs past 10 seconds. If the callback never runs, the result
        /// stays default(DateTime), which equals DateTime.MinValue.
        /// </summary>
        private static DateTime Ask()
        {
            DateTime answer = default(DateTime);
            Assert.True(NtpHelper.GetTimeAsync(time => answer = time).Wait(TimeSpan.FromSeconds(10)));
            return answer;
        }

        [Fact]
        public void TheTimeServersAnswerIsReadAndNoAnswerGivesMinValue()
        {
            var serverTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(Setting("NtpPort")))))
            {
                Task.Run(() =>
                {
                    IPEndPoint client = null;
                    byte[] request = responder.Receive(ref client);
                    var reply = new byte[48];
                    reply[0] = 0x1C; // version 3, mode 4 (server)
                    // Counts seconds from 1900, the NTP epoch. Reversing the bytes puts them in
                    // network order on a little-endian host, and offset 40 is the seconds field of
                    // the transmit timestamp.
                    uint seconds = (uint)(serverTime - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    byte[] transmit = BitConverter.GetBytes(seconds);
                    Array.Reverse(transmit);
                    Array.Copy(transmit, 0, reply, 40, 4);
                    responder.Send(reply, reply.Length, client);
                });

                DateTime answer = Ask();
                Assert.Equal(serverTime, answer);
                Assert.Equal(DateTimeKind.Utc, answer.Kind);
            }

            Assert.Equal(DateTime.MinValue, Ask());
        }
    }
}
