using System;
using LiteDB;

namespace Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;

/// <summary>
/// One recording in the "fileInfos" collection. Filename is its identity, "{deviceNo}_{file name}".
/// </summary>
public class FileInfoModel
{
    public ObjectId Id { get; set; }
    public string DeviceNo { get; set; }
    public string Filename { get; set; }
    public string FilePath { get; set; }
    public long Size { get; set; }
    public DateTime FileCreatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsUpload { get; set; }
    public string FileUrl { get; set; }
    public bool IsUploadLog { get; set; }
    public string RenewalUrl { get; set; }
}
