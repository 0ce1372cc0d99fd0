/*
 * Checks host reachability with one ping and reads the current time from an NTP server with a
 * single 48-byte SNTP request over UDP port 123.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

public abstract class NtpTime
{
    public static bool PingHost(string nameOrAddress)
    {
        try
        {
            using (Ping ping = new Ping())
            {
                var reply = ping.Send(nameOrAddress);
                // Only PingException becomes false; other exceptions from Send, such as for a null
                // host, reach the caller.
                return reply.Status == IPStatus.Success;
            }
        }
        catch (PingException)
        {
            return false;
        }
    }

    public static async Task<DateTime> GetNetworkTimeAsync(string ntpServer)
    {
        try
        {
            var addresses = await Dns.GetHostEntryAsync(ntpServer);
            // Only the first address returned by DNS is tried.
            var ipEndPoint = new IPEndPoint(addresses.AddressList[0], 123);
            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 5000;
                client.Client.SendTimeout    = 5000;
                var ntpData = new byte[48];
                ntpData[0] = 0x1B;
                ntpData[1] = 0x04;
                ntpData[2] = 0x03;
                await client.SendAsync(ntpData, ntpData.Length, ipEndPoint);
                // Receive blocks the calling thread for up to the 5-second ReceiveTimeout before
                // throwing, and the catch below handles that.
                var response = client.Receive(ref ipEndPoint);
                // Bytes 40 to 47 hold the server's transmit timestamp: whole seconds since 1900,
                // then a 32-bit fraction, both big-endian.
                var responseOffset = 40;
                var intPart =
                    (uint)(response[responseOffset] << 24 | response[responseOffset + 1] << 16 |
                           response[responseOffset + 2]
                           << 8                                                               |
                           response[responseOffset + 3]);
                var fractPart =
                    (uint)(response[responseOffset + 4] << 24 | response[responseOffset + 5] << 16 |
                           response[responseOffset + 6]
                           << 8                                                                   |
                           response[responseOffset + 7]);
                // 2208988800 is the number of seconds from 1900 to 1970, and the fraction scales
                // to milliseconds by ×1000/2^32, so a fraction of 0x80000000 adds 500 ms.
                var milliseconds = (intPart - 2208988800ul) * 1000 + fractPart * 1000ul / 0x100000000UL;

                var networkDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                                     .AddMilliseconds(milliseconds);
                return networkDateTime.ToLocalTime();
            }
        }
        catch (Exception e)
        {
            Log.Warning("获取时间异常:{0},服务器地址:{ip}", e.Message, ntpServer);
            // On any failure the local clock is returned, so the result alone does not show
            // whether the server answered.
            return DateTime.Now;
        }
    }
}
