/*
 * Each field generates an observable property, so upload providers writing UploadProgress update
 * the bound list while the upload runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// One row of the file list: a badge file and its copy in the cache.
/// </summary>
public partial class DataGridItemDto : ObservableObject
{
    [ObservableProperty] private string _filenameIdentity;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _cacheFilePath;
    [ObservableProperty] private string _deviceFilePath;
    [ObservableProperty] private string _extension;
    [ObservableProperty] private StatusValueEnum _status;
    [ObservableProperty] private string _statusDesc;
    [ObservableProperty] private bool _isUpload;
    [ObservableProperty] private bool _progressVisible;
    [ObservableProperty] private string _deviceNo;
    [ObservableProperty] private string _size;
    [ObservableProperty] private double _progress;
    /// <summary>
    /// Written by each upload provider's progress callback on a 0 to 100 scale; the HTTP provider
    /// derives it as bytes sent times 100 over the file length, so 25 MB of 100 MB gives 25.
    /// </summary>
    [ObservableProperty] private double _uploadProgress;
    [ObservableProperty] private string _fileMd5;
}
