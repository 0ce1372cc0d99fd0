/*
 * Produces MD5 digests as uppercase hex text for strings and files. The file methods hash either
 * the whole file or only its first endIndex bytes, reading 1 MiB chunks into TransformBlock and
 * closing with an empty TransformFinalBlock. On any exception while opening or reading, they
 * return a new random GUID in 32-digit "N" form instead of a digest, so their callers get a
 * 32-character string rather than an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

public static class Md5Utils
{
    /// <summary>
    ///     计算字符串的 MD5 值
    /// </summary>
    public static string CreateMd5(string input)
    {
        // The string is hashed as its UTF-8 bytes.
        using (var md5 = MD5.Create())
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hash       = md5.ComputeHash(inputBytes);
            return ToHexString(hash);
        }
    }

    /// <summary>
    ///     将byte数组转换为16进制的字符串
    /// </summary>
    /// <param name="bytes"> byte数组 </param>
    public static string ToHexString(this byte[] bytes)
    {
        var sb = new StringBuilder();
        // "X2" writes each byte as two uppercase hex digits, e.g. 0x0A becomes "0A", so a 16-byte
        // MD5 gives 32 characters.
        foreach (var b in bytes) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }


    /// <summary>
    /// Besides the returned digest, newMd5 receives the same bytes but is never finalized, so the
    /// caller can keep appending data to it; after a failure it is a new, empty MD5 instance.
    /// </summary>
    internal static string GetMd5FromFile(string filePath, long? endIndex, out MD5 newMd5)
    {
        try
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var md5 = MD5.Create())
                {
                    newMd5 = MD5.Create();
                    var buffer = new byte[1048576];
                    var buffer2 = new byte[1048576];
                    // A null endIndex makes the comparison false, so full buffers are read to end
                    // of file. With endIndex 1,500,000 the reads take 1,048,576 then 451,424
                    // bytes, the next request is for 0 bytes, and Read returning 0 ends the loop.
                    var count = fs.Read(buffer, 0, endIndex <= buffer.Length && endIndex.HasValue ? (int)endIndex.Value : buffer.Length);
                    long curSize = 0;
                    while (count > 0)
                    {
                        md5.TransformBlock(buffer, 0, count, buffer2, 0);
                        newMd5.TransformBlock(buffer, 0, count, buffer2, 0);
                        curSize += count;
                        var remaining = endIndex - curSize;
                        count = fs.Read(buffer, 0,
                                        remaining <= buffer.Length && remaining.HasValue ? (int)remaining.Value : buffer.Length);
                    }

                    // The zero-length final block completes the digest, which must happen before
                    // md5.Hash can be read.
                    md5.TransformFinalBlock(buffer, 0, 0);

                    return ToHexString(md5.Hash);
                }
            }
        }
        catch (Exception e)
        {
            newMd5 = new MD5CryptoServiceProvider();
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Same chunked, length-limited hashing as the overload above, without the second hash object.
    /// </summary>
    public static string GetMd5FromFile(string filePath, long? endIndex)
    {
        try
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var md5 = MD5.Create())
                {
                    var buffer  = new byte[1048576];
                    var buffer2 = new byte[1048576];
                    var count = fs.Read(buffer, 0,
                                        endIndex <= buffer.Length && endIndex.HasValue
                                            ? (int)endIndex.Value
                                            : buffer.Length);
                    long curSize = 0;
                    while (count > 0)
                    {
                        md5.TransformBlock(buffer, 0, count, buffer2, 0);
                        curSize += count;
                        var remaining = endIndex - curSize;
                        count = fs.Read(buffer, 0,
                                        remaining <= buffer.Length && remaining.HasValue ? (int)remaining.Value : buffer.Length);
                    }

                    md5.TransformFinalBlock(buffer, 0, 0);
                    return ToHexString(md5.Hash);
                }
            }
        }
        catch (Exception exception)
        {
            return Guid.NewGuid().ToString("N");
        }
    }


    /// <summary>
    ///     获取文件的 MD5 值
    /// </summary>
    /// <param name="filePath"></param>
    public static string GetHashCodeFromFile(string filePath)
    {
        try
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var md5 = MD5.Create())
                {
                    // ComputeHash reads the stream to its end, so the whole file is hashed.
                    var hash = md5.ComputeHash(fs);
                    return ToHexString(hash);
                }
            }
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
