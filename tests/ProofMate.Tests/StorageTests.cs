/*
 * Tests storage helpers against files in a temp folder that each test gets fresh and deletes on
 * Dispose. The tests cover image import, project file validation and backup, password zips, the
 * legacy activity log reader, and temp session cleanup. The cleanup test instead works in the
 * shared ProofMate folder under the system temp path.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("proofmate-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WritePng(string name, int width, int height)
    {
        var path = Path.Combine(_dir, name);
        // A blank bitmap saved as PNG; only its size matters to the tests.
        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        bitmap.Save(path);
        return path;
    }

    [AvaloniaFact]
    public async Task ImportedImage_KeepsFileBytesAndSizeAndGetsListWidthThumbnail()
    {
        var path = WritePng("p1.png", 420, 600);

        var (imageData, thumbData, width, height) = await new ImageCompressionService().CompressFromFileAsync(path);

        // The stored image is the original file byte for byte; only the thumbnail is re-encoded.
        Assert.Equal(File.ReadAllBytes(path), imageData);
        Assert.Equal((420, 600), (width, height));
        using var thumb = new Bitmap(new MemoryStream(thumbData));
        // A 420x600 source gives a 210x300 thumbnail, keeping the aspect ratio.
        Assert.Equal(new PixelSize(210, 300), thumb.PixelSize);
    }

    [AvaloniaFact]
    public async Task UndecodableImage_Throws_SoImportSkipsIt()
    {
        var path = Path.Combine(_dir, "broken.png");
        File.WriteAllText(path, "not an image");

        await Assert.ThrowsAnyAsync<Exception>(() => new ImageCompressionService().CompressFromFileAsync(path));
    }

    [Fact]
    public async Task DamagedPrf_IsRejectedAndBackedUp_RealOneOpens()
    {
        var good = Path.Combine(_dir, "good.prf");
        // Pooling=False makes disposal really close the file, so the checks below can open it.
        await using (var connection = new SqliteConnection($"Data Source={good};Pooling=False"))
        {
            await connection.OpenAsync();
            await SqliteDatabaseInitializer.InitializeAsync(connection);
        }
        var bad = Path.Combine(_dir, "bad.prf");
        File.WriteAllText(bad, "garbage");

        Assert.True(await SqliteProjectFileHelper.CanOpenAsync(good));
        Assert.False(await SqliteProjectFileHelper.CanOpenAsync(bad));

        // The bad file is moved aside: the original path is gone and exactly one
        // bad.prf.invalid-*.bak exists.
        SqliteProjectFileHelper.BackupInvalidFile(bad);
        Assert.False(File.Exists(bad));
        Assert.Single(Directory.GetFiles(_dir, "bad.prf.invalid-*.bak"));
    }

    [Fact]
    public void SplitZip_OpensOnlyWithItsPassword()
    {
        var source = Directory.CreateDirectory(Path.Combine(_dir, "lane")).FullName;
        File.WriteAllText(Path.Combine(source, "lane.prf"), "data");
        var zip = Path.Combine(_dir, "lane.zip");

        PasswordProtectedZipWriter.CreateFromDirectory(source, zip, "pw-1");
        PasswordProtectedZipExtractor.ExtractToDirectory(zip, Path.Combine(_dir, "out"), "pw-1");

        Assert.Equal("data", File.ReadAllText(Path.Combine(_dir, "out", "lane.prf")));
        // A wrong password raises ZipException or a subtype, rather than producing empty output.
        Assert.ThrowsAny<ZipException>(() => PasswordProtectedZipExtractor.ExtractToDirectory(zip, Path.Combine(_dir, "bad"), "wrong"));
    }

    [Fact]
    public void LegacyActivityLog_CountsUnreadableLines()
    {
        var path = Path.Combine(_dir, "config.data");
        // The second line is not JSON, and the third omits createTime and userName.
        File.WriteAllLines(path,
        [
            """{"fileName":"p1","action":"Open","createTime":"2024-01-02T03:04:05","userName":"a"}""",
            "{broken",
            """{"fileName":"p2","action":"Close","processingDuration":1200}""",
        ]);

        var result = new ActiveLogFileReader().ReadAll(path);

        Assert.Equal(["p1", "p2"], result.Logs.Select(l => l.FileName));
        Assert.Equal(1200, result.Logs[1].ProcessingDuration);
        // The unreadable line is skipped and counted; the lines around it still load.
        Assert.Equal(1, result.FailedLines);
    }

    [Fact]
    public async Task TempCleanup_KeepsTheUpdateAndARunningCopysSession_RemovesEndedOnes()
    {
        var root = Path.Combine(Path.GetTempPath(), "ProofMate");
        var own = AppTempPathHelper.NewSessionDirectory("export");
        // Any other live process's id stands for a running copy; session folders end in "-<process
        // id>". First throws if no other process exists.
        var otherProcess = System.Diagnostics.Process.GetProcesses().First(p => p.Id != Environment.ProcessId).Id;
        var running = Directory.CreateDirectory(Path.Combine(root, $"session-20240101000000-{otherProcess}")).FullName;
        // int.MaxValue is used as an id that no running process has, so this session counts as
        // ended.
        var ended = Directory.CreateDirectory(Path.Combine(root, $"session-20240101000000-{int.MaxValue}")).FullName;
        var update = Directory.CreateDirectory(Path.Combine(root, "update")).FullName;
        var cleanup = new AppTempCleanupService();

        // At startup only sessions whose process is gone are removed; this process's session, a
        // live process's session and the update folder stay.
        cleanup.CleanupStaleOnStartup();
        Assert.Equal((true, true, false, true), (Directory.Exists(own), Directory.Exists(running), Directory.Exists(ended), Directory.Exists(update)));

        // Shutdown removes only this process's own session.
        await cleanup.CleanupOnShutdownAsync();
        Assert.Equal((false, true, true), (Directory.Exists(own), Directory.Exists(running), Directory.Exists(update)));
        // The test removes the fake running session itself, because cleanup keeps it.
        Directory.Delete(running, true);
    }
}
