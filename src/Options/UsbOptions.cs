namespace Evmevik.Application.UploadBadgeOffline.Options;

public class UsbOptions
{
    /// <summary>
    /// The badge folder that holds the recordings.
    /// </summary>
    public string UsbBasePath { get; set; }
}
