namespace Evmevik.Application.UploadBadgeOffline;

public class StartupInfo
{
    /// <summary>
    /// The command-line arguments; "-d" starts the program hidden in the tray.
    /// </summary>
    public string[] Args { get; init; } = [];
}
