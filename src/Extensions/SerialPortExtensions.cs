using System.IO.Ports;

namespace Evmevik.Application.UploadBadgeOffline.Extensions;

public static class SerialPortExtensions
{
    /// <summary>
    /// Closes an open port and never throws.
    /// </summary>
    public static void SafeClose(this SerialPort serialPort)
    {
        try
        {
            if (serialPort.IsOpen) serialPort.Close();
        }
        catch
        {
        }
    }
}
