/*
 * Runs file transfers through a full session and checks the files on disk: whole copies both ways,
 * listings kept inside the host's transfer folder, a source file that changes mid-transfer, and a
 * session ended mid-transfer. Progress events are used to act at a chosen moment of a transfer.
 */
using TaltaVel.Client.Core;
using static TaltaVel.Tests.SessionFixture;

namespace TaltaVel.Tests;

// The file transfer of a session, through the viewer's and the host's engines.
[Collection(DataDirectoryCollection.Name)]
public class FileTransferTests
{
    /// <summary>
    /// Each call makes its own temporary folder, so equal names never collide; random content makes
    /// a byte comparison meaningful.
    /// </summary>
    internal static string NewFile(string name, int size)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        var data = new byte[size];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task FileSentAndFetchedArriveWholeAndVerified()
    {
        await using var f = await StartAsync();
        var files = (await f.ConnectAsync()).Files!;
        var sent = NewFile("up.bin", 3_000_000); // beyond the acknowledgement window
        await files.SendFileAsync(sent).WaitAsync(Patience);
        Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(f.Agent.FileTransferRoot, "up.bin")));

        File.WriteAllText(Path.Combine(f.Agent.FileTransferRoot, "down.txt"), "from the host");
        await files.RequestFileAsync("down.txt").WaitAsync(Patience);
        Assert.Equal("from the host", File.ReadAllText(Path.Combine(files.Root, "down.txt")));
        // Both transfers, up and down, are recorded in Transfers, and each must end Completed at
        // exactly 100 percent.
        Assert.All(files.Transfers, t => Assert.Equal((TransferState.Completed, 100.0), (t.State, t.Percent)));
    }

    [Fact]
    public async Task ListingShowsTheHostsFilesAndNoNameLeavesItsFolder()
    {
        await using var f = await StartAsync();
        var files = (await f.ConnectAsync()).Files!;
        var root = f.Agent.FileTransferRoot;
        File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(root, "folder"));
        // A file one level above the host's root, which no request may reach.
        File.WriteAllText(Path.Combine(root, "..", "secret.txt"), "secret");

        var listing = await files.ListRemoteAsync("", Patience);
        Assert.Null(listing.Error);
        Assert.Contains(listing.Entries, e => e is { Name: "a.txt", Size: 3, IsDirectory: false });
        Assert.Contains(listing.Entries, e => e is { Name: "folder", IsDirectory: true });

        // A request for ../secret.txt throws, while a listing of .. comes back with an Error
        // rather than an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => files.RequestFileAsync("../secret.txt").WaitAsync(Patience));
        Assert.NotNull((await files.ListRemoteAsync("..", Patience)).Error);
        Assert.False(File.Exists(Path.Combine(files.Root, "secret.txt")));
    }

    [Fact]
    public async Task FileChangedDuringTheTransferEndsFailedAndIsNotKept()
    {
        await using var f = await StartAsync();
        var files = (await f.ConnectAsync()).Files!;
        var path = NewFile("changing.bin", 1_000_000);
        // After the first chunk the end of the file changes: the host's hash no longer matches the offer.
        var changed = 0;
        files.ProgressChanged += t =>
        {
            // Acts once, on the first event after bytes have moved; Interlocked.Exchange keeps it
            // to once even if events arrive on several threads.
            if (t.Transferred == 0 || Interlocked.Exchange(ref changed, 1) == 1) return;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            // Overwrites the last 16 bytes with zeros; the length stays the same, only the content
            // differs.
            stream.Position = stream.Length - 16;
            stream.Write(new byte[16]);
        };

        await Assert.ThrowsAsync<InvalidOperationException>(() => files.SendFileAsync(path).WaitAsync(Patience));
        Assert.Equal(TransferState.Failed, files.Transfers.Single().State);
        // The host keeps no part of the failed file.
        Assert.Empty(Directory.GetFiles(f.Agent.FileTransferRoot));
    }

    [Fact]
    public async Task EndingTheSessionCancelsATransferOnBothSides()
    {
        await using var f = await StartAsync();
        var viewer = await f.ConnectAsync();
        var files = viewer.Files!;
        var ended = 0;
        files.ProgressChanged += t =>
        {
            // Ends the session from inside the progress handler, blocking until EndAsync
            // completes, once data has started to flow.
            if (t.Transferred > 0 && Interlocked.Exchange(ref ended, 1) == 0) viewer.EndAsync("Ended by technician").GetAwaiter().GetResult();
        };

        // Eight megabytes keeps the transfer running when the session ends.
        await Assert.ThrowsAsync<InvalidOperationException>(() => files.SendFileAsync(NewFile("big.bin", 8_000_000)).WaitAsync(Patience));
        Assert.Equal(TransferState.Cancelled, files.Transfers.Single().State);
        await Until(() => Directory.GetFiles(f.Agent.FileTransferRoot).Length == 0);
    }
}
