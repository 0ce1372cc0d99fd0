using System;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// One row of the history list.
/// </summary>
public class FileInfoLogModel
{
    public string Filename { get; set; }
    public string Size { get; set; }
    public string DeviceNo { get; set; }
    public DateTime FileCreatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UploadedAt { get; set; }
    public string StatusDesc { get; set; }
    public StatusValueEnum Status { get; set; }

    /// <summary>
    /// The history list shows each row through this line.
    /// </summary>
    public override string ToString() =>
        $"{Filename}  {Size}  {DeviceNo}  {StatusDesc}  {CreatedAt:yyyy-MM-dd HH:mm:ss}";
}
