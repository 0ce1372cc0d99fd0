/*
 * Checks which recordings MainWindowModel.GetDirectoryAllFiles lists from a folder and in what
 * order, and that an Md5Utils hash of a file's first bytes agrees with a partial copy's hash while
 * its running state finishes to the whole file's hash.
 */
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// The rules that reading a badge into the cache rests on.
/// </summary>
public class BadgeReadTests
{
    [Fact]
    public void ABadgeListsItsNonEmptyRecordingsOfTheChosenTypesInOrderOfTheirLastPart()
    {
        var record = Path.GetDirectoryName(TestData.NewFile("A12_20240102_0800.MP3", [1]))!;
        File.WriteAllBytes(Path.Combine(record, "A12_20240101_0900.wav"), [1]);
        File.WriteAllBytes(Path.Combine(record, "A12_20240101_1000.mp3"), []);
        File.WriteAllBytes(Path.Combine(record, "A12_20240101_1100.opus"), [1]);
        Directory.CreateDirectory(Path.Combine(record, "sub"));
        File.WriteAllBytes(Path.Combine(record, "sub", "A12_20240101_1200.mp3"), [1]);

        // Expected are only the top folder's non-empty .mp3 and .wav files, with the extension
        // matched regardless of case, so the empty .mp3, the .opus and the file in sub drop out;
        // comparing 0800.MP3 with 0900.wav puts the later day's file first.
        var files = MainWindowModel.GetDirectoryAllFiles(record, ".mp3", ".wav");

        // Ordered by the part after the last "_".
        Assert.Equal(["A12_20240102_0800.MP3", "A12_20240101_0900.wav"], files.Select(Path.GetFileName));
        Assert.Empty(MainWindowModel.GetDirectoryAllFiles(Path.Combine(record, "missing"), ".mp3"));
    }

    [Fact]
    public void APartialCopysHashContinuesToTheWholeFilesHash()
    {
        var content = Random.Shared.GetItems<byte>([7, 8, 9], 2_500_000);
        var source = TestData.NewFile("source.mp3", content);
        var partial = TestData.NewFile("source.mp3.temp", content[..1_300_000]);

        // The first 1,300,000 bytes give the prefix hash, and the running state then takes the
        // other 1,200,000.
        var prefixHash = Md5Utils.GetMd5FromFile(source, 1_300_000, out var running);
        running.TransformFinalBlock(content, 1_300_000, content.Length - 1_300_000);

        Assert.Equal(Md5Utils.GetHashCodeFromFile(partial), prefixHash);
        Assert.Equal(Md5Utils.GetHashCodeFromFile(source), running.Hash!.ToHexString());
        Assert.NotEqual(Md5Utils.GetHashCodeFromFile(source), Md5Utils.GetHashCodeFromFile(source + ".missing"));
        Assert.NotEqual(Md5Utils.CreateMd5("工牌"), Md5Utils.CreateMd5("录音"));
    }
}
