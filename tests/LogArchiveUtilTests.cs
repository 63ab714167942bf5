/*
 * Checks LogArchiveUtil on real files, in a fresh temporary folder per test. One test covers the
 * size at which a log needs rotating. The other covers that rotation moves the log into the
 * archive folder and leaves a single gzip copy of it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class LogArchiveUtilTests
{
    static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    static string LogOfSize(string folder, long bytes)
    {
        string path = Path.Combine(folder, "log.txt");
        // SetLength gives the file its size without writing any data.
        using (var stream = new FileStream(path, FileMode.Create)) stream.SetLength(bytes);
        return path;
    }

    [Fact]
    public void TheSizeLimitIsClampedBetween10And250MB()
    {
        string folder = Folder();
        string archives = Path.Combine(folder, "archives");
        const long MB = 1024 * 1024;
        // The second constructor argument is a limit in MB: 1 is raised to 10 MB and 1000 is
        // lowered to 250 MB. Each limit is tested one byte below and exactly at it, and a missing
        // log never needs rotating.
        Assert.False(new LogArchiveUtil(archives, 1).IsRotationRequired(Path.Combine(folder, "log.txt")));
        Assert.False(new LogArchiveUtil(archives, 1).IsRotationRequired(LogOfSize(folder, 10 * MB - 1)));
        Assert.True(new LogArchiveUtil(archives, 1).IsRotationRequired(LogOfSize(folder, 10 * MB)));
        Assert.False(new LogArchiveUtil(archives, 1000).IsRotationRequired(LogOfSize(folder, 250 * MB - 1)));
        Assert.True(new LogArchiveUtil(archives, 1000).IsRotationRequired(LogOfSize(folder, 250 * MB)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RotationMovesTheLogIntoTheArchiveAndGzipsIt()
    {
        string folder = Folder();
        string log = Path.Combine(folder, "log.txt");
        File.WriteAllText(log, "a request's lines\n");
        string archives = Path.Combine(folder, "archives");
        new LogArchiveUtil(archives, 10).PerformLogRotation(log);

        Assert.False(File.Exists(log));
        // Compression may finish after the call returns, so the test waits up to 100 × 50 ms = 5 s
        // for the plain .txt to go.
        for (int i = 0; i < 100 && Directory.GetFiles(archives, "*.txt").Length > 0; i++) Thread.Sleep(50);
        string[] gz = Directory.GetFiles(archives);
        Assert.Matches(@"log_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt\.gz$", Assert.Single(gz));
        using (var reader = new StreamReader(new GZipStream(File.OpenRead(gz[0]), CompressionMode.Decompress)))
            Assert.Equal("a request's lines\n", reader.ReadToEnd());
        Directory.Delete(folder, true);
    }
}
