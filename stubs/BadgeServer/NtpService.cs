// Stand-in for the company's time server: answers NTP requests on UDP (127.0.0.1:123 by default)
// with this machine's clock.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BadgeServer;

public class NtpService(IConfiguration configuration, ILogger<NtpService> logger) : BackgroundService
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(configuration["Ntp:Address"]!),
                configuration.GetValue<int>("Ntp:Port")));
        }
        catch (SocketException ex)
        {
            logger.LogWarning("NTP not served: {msg}", ex.Message);
            return;
        }

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult request;
                try
                {
                    request = await udp.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (request.Buffer.Length < 48) continue;
                await udp.SendAsync(Answer(request.Buffer, DateTime.UtcNow), request.RemoteEndPoint, stoppingToken);
            }
        }
    }

    /// <summary>A server answer (version 4, mode 4, stratum 1) carrying the time in its transmit field.</summary>
    internal static byte[] Answer(byte[] request, DateTime utcNow)
    {
        var answer = new byte[48];
        // Version 4 and mode 4 are fixed whatever the request's version, and the reference ID,
        // reference time, root delay and dispersion stay zero, while a full NTP server echoes the
        // client's version and fills those fields.
        answer[0] = 0x24;
        answer[1] = 1;
        // The client's transmit time becomes the originate time.
        Array.Copy(request, 40, answer, 24, 8);
        var ticks = (utcNow - NtpEpoch).Ticks;
        var seconds = (uint)(ticks / TimeSpan.TicksPerSecond);
        var fraction = (uint)((ticks % TimeSpan.TicksPerSecond) * 0x100000000L / TimeSpan.TicksPerSecond);
        foreach (var offset in new[] { 32, 40 })
        {
            BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(offset), seconds);
            BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(offset + 4), fraction);
        }

        return answer;
    }
}
