using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

/// <summary>
/// The shell asks this interface, found in the running object table, whether to run AutoPlay.
/// </summary>
[ComImport, Guid("DDEFE873-6997-4e68-BE26-39B633ADBE12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IQueryCancelAutoPlay
{
    [PreserveSig]
    int DisableAutoPlay([MarshalAs(UnmanagedType.LPWStr)] string pszPath, AutorunContent dwContentType,
        [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, int dwSerialNumber);
}

[Flags]
public enum AutorunContent
{
    AutorunInf = 0x2,
    AudioCd = 0x4,
    DvdMovie = 0x8,
    BlankCd = 0x10,
    BlankDvd = 0x20,
    UnknownContent = 0x40,
    AutoPlayPix = 0x80,
    AutoPlayMusic = 0x100,
    AutoPlayVideo = 0x200
}

/// <summary>
/// Registers an object in the running object table under a class moniker of its CLSID, until
/// Dispose revokes it.
/// </summary>
public sealed class RunningObjectTableEntry : IDisposable
{
    private const int RotFlagsRegistrationKeepsAlive = 1;
    private readonly int _cookie;
    private IRunningObjectTable _rot;

    public RunningObjectTableEntry(object obj)
    {
        Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out _rot));
        var clsid = obj.GetType().GUID;
        Marshal.ThrowExceptionForHR(CreateClassMoniker(ref clsid, out var moniker));
        _cookie = _rot.Register(RotFlagsRegistrationKeepsAlive, obj, moniker);
    }

    public void Dispose()
    {
        _rot?.Revoke(_cookie);
        _rot = null;
    }

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

    [DllImport("ole32.dll")]
    private static extern int CreateClassMoniker([In] ref Guid rclsid, out IMoniker ppmk);
}
