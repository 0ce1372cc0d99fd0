/*
 * Each field generates an observable property, so changes to the status, the checked state or the
 * load flag notify the views bound to it.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// One badge plugged in as a removable disk.
/// </summary>
public partial class DriveInfoDto : ObservableObject
{
    [ObservableProperty] private string _deviceNo;
    [ObservableProperty] private string _root;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private DriveInfo _driveInfo;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _disable;
    [ObservableProperty] private bool _loadFileComplete;
}
