/*
 * Converts a DateTime to Unix seconds; local and unspecified kinds count as local time.
 */
using System;

namespace Evmevik.Application.UploadBadgeOffline.Extensions;

public static class DateTimeExtensions
{
    public static long GetUnixTimeSeconds(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();
}
