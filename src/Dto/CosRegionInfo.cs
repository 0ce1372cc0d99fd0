/*
 * Holds a label and a value as two plain strings.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class CosRegionInfo
{
    public string Label { get; set; }
    public string Value { get; set; }
}
