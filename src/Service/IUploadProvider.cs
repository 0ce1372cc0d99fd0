using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// One way of uploading a cached file. Progress goes to the item's UploadProgress.
/// </summary>
public interface IUploadProvider
{
    UploadTypeEnum UploadType { get; }

    /// <summary>
    /// Returns the uploaded file's URL, or an empty string when the upload failed.
    /// </summary>
    Task<string> UploadAsync(DataGridItemDto item, CancellationToken cancellationToken);
}
