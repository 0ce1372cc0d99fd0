using System.IO.Ports;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// A serial port being probed for a badge, with its probe count and reply deadline.
/// </summary>
public class SerialPortInfo
{
    /// <summary>
    /// Unix seconds until which a reply to the last probe is awaited; 0 when none is.
    /// </summary>
    public long WaitTimeSeconds;

    public SerialPortInfo(int retryCount, SerialPort serialPort)
    {
        RetryCount = retryCount;
        SerialPort = serialPort;
    }

    public int RetryCount { get; private set; }

    public SerialPort SerialPort { get; }

    public void IncrementRetryCount() => RetryCount++;
}
