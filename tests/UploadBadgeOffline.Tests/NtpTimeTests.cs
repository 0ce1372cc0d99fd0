using Evmevik.Application.UploadBadgeOffline.Utils;

namespace UploadBadgeOffline.Tests;

[Collection("server")]
public class NtpTimeTests
{
    [Fact]
    public async Task TheNetworkTimeComesFromTheServersNtpAnswer()
    {
        var time = await NtpTime.GetNetworkTimeAsync("127.0.0.1");

        Assert.InRange(time, DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
        // An NTP answer is read to the millisecond; the local clock counts in 100 ns ticks.
        Assert.Equal(0, time.Ticks % TimeSpan.TicksPerMillisecond);
    }
}

/// <summary>
/// Outside the server collection, so no stand-in server answers on 127.0.0.1 while it runs.
/// </summary>
public class NtpTimeFallbackTests
{
    [Fact]
    public async Task WithNoAnswerTheLocalClockIsUsed()
    {
        var before = DateTime.Now;
        var time = await NtpTime.GetNetworkTimeAsync("127.0.0.1");

        Assert.InRange(time, before, DateTime.Now);
    }
}
