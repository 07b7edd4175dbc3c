using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Transport;

namespace TaltaVel.Client.Core;

public enum TransferState
{
    Active,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>One file on its way, in either direction.</summary>
public sealed class FileTransferItem
{
    internal FileTransferItem(Guid id, string fileName, bool isOutgoing)
    {
        Id = id;
        FileName = fileName;
        IsOutgoing = isOutgoing;
    }

    public string FileName { get; }
    public bool IsOutgoing { get; }
    public long Size { get; internal set; }
    /// <summary>Bytes sent (outgoing) or written (incoming).</summary>
    public long Transferred { get; internal set; }
    public TransferState State { get; internal set; }
    public string? Error { get; internal set; }
    public double Percent => Size > 0 ? 100.0 * Transferred / Size : State == TransferState.Completed ? 100 : 0;

    internal readonly Guid Id;
    internal readonly CancellationTokenSource Stop = new();
    /// <summary>Completes with null when the file arrived verified, else with the error.</summary>
    internal readonly TaskCompletionSource<string?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly SemaphoreSlim AckSignal = new(0);
    internal string Path = "";          // the source (outgoing) or the destination (incoming)
    internal string PartPath = "";      // incoming: written here, moved to Path once verified
    internal byte[] Sha256 = [];        // the sender's hash
    internal FileStream? Stream;
    internal IncrementalHash? Hash;
    internal long Acked;
    internal int ChunksSinceAck;
    internal bool Sending;
}

/// <summary>
/// The file transfer of one session over its file channel. The viewer sends files to the host,
/// lists the host's folder and fetches files from it; the host receives into and serves from its
/// root and refuses any name that leaves it.
/// <para>
/// A download is requested with a <see cref="FileOffer"/> in direction ToViewer that carries only
/// the id and the name; the host answers with its own offer under the same id, or a
/// <see cref="FileReject"/>. From the offer on, both directions run the same way: accept, chunks,
/// an ack every <see cref="ProtocolConstants.FileAckEveryChunks"/> chunks, and the receiver's
/// <see cref="FileComplete"/>. The receiver writes to a part file and moves it over any file of
/// the same name only once its SHA-256 matches the offer.
/// </para>
/// </summary>
public sealed class SessionFileTransfer : IDisposable
{
    private const string OutsideRoot = "The name leaves the shared folder.";

    private readonly PeerChannel _channel;
    private readonly bool _isHost;
    private readonly ILogger _logger;
    private readonly Channel<IProtocolMessage> _inbox =
        Channel.CreateUnbounded<IProtocolMessage>(new UnboundedChannelOptions { SingleReader = true });
    private readonly List<FileTransferItem> _items = [];
    private readonly List<(string Path, TaskCompletionSource<FileListResponse> Reply)> _listings = [];
    private int _disposed;

    public SessionFileTransfer(PeerChannel fileChannel, string root, bool isHost, ILogger logger)
    {
        _channel = fileChannel;
        _isHost = isHost;
        _logger = logger;
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Directory.CreateDirectory(Root);
        _channel.MessageReceived += OnMessage;
        _channel.Closed += Dispose;
        _ = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Where received files go (and, on the host, what it serves).</summary>
    public string Root { get; }

    public IEnumerable<FileTransferItem> Transfers { get { lock (_items) return [.. _items]; } }

    /// <summary>A transfer was added, moved on, or ended.</summary>
    public event Action<FileTransferItem>? ProgressChanged;

    /// <summary>Sends a file to the host; completes once the host has it verified, throws when it does not.</summary>
    public async Task SendFileAsync(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        var item = await OfferAsync(Guid.NewGuid(), path, Path.GetFileName(path), TransferDirection.ToHost).ConfigureAwait(false);
        if (await item.Done.Task.ConfigureAwait(false) is { } error) throw new InvalidOperationException(error);
    }

    /// <summary>Fetches a file of the host's folder into <see cref="Root"/>; throws when refused or damaged.</summary>
    public async Task RequestFileAsync(string name)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        var item = Add(new FileTransferItem(Guid.NewGuid(), name, isOutgoing: false));
        if (item.State == TransferState.Active)
            _channel.Send(new FileOffer { TransferId = item.Id, Direction = TransferDirection.ToViewer, FileName = name });
        if (await item.Done.Task.ConfigureAwait(false) is { } error) throw new InvalidOperationException(error);
    }

    /// <summary>Lists a folder of the host's root; an unreachable folder comes back with Error set.</summary>
    public async Task<FileListResponse> ListRemoteAsync(string relativePath, TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        var pending = (relativePath, new TaskCompletionSource<FileListResponse>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_listings) _listings.Add(pending);
        try
        {
            _channel.Send(new FileListRequest { RelativePath = relativePath });
            return await pending.Item2.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        finally
        {
            lock (_listings) _listings.Remove(pending);
        }
    }

    /// <summary>The session ended: cancels what is still running, on both sides.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _channel.MessageReceived -= OnMessage;
        _channel.Closed -= Dispose;
        foreach (var item in Transfers) Finish(item, TransferState.Cancelled, "The session ended.", notifyPeer: true);
        lock (_listings) foreach (var (_, reply) in _listings) reply.TrySetException(new InvalidOperationException("The session ended."));
        _inbox.Writer.TryComplete();
    }

    // Messages arrive on the transport's thread: queue them, handle them in order on the loop.
    private void OnMessage(byte[] data)
    {
        try { _inbox.Writer.TryWrite(ProtocolCodec.Decode(data)); }
        catch (ProtocolException ex) { _logger.LogDebug(ex, "File message dropped"); }
    }

    private async Task ReceiveLoopAsync()
    {
        await foreach (var message in _inbox.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { await HandleAsync(message).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "File message {Type} failed", message.Type); }
        }
    }

    private async Task HandleAsync(IProtocolMessage message)
    {
        switch (message)
        {
            case FileOffer offer when offer.Direction == (_isHost ? TransferDirection.ToHost : TransferDirection.ToViewer):
                await ReceiveAsync(offer).ConfigureAwait(false);
                break;
            case FileOffer request when _isHost:
                _ = ServeAsync(request);
                break;
            case FileAccept accept when Find(accept.TransferId) is { IsOutgoing: true, State: TransferState.Active, Sending: false } item
                                        && accept.ResumeFromOffset >= 0 && accept.ResumeFromOffset <= item.Size:
                item.Sending = true;
                _ = Task.Run(() => SendChunksAsync(item, accept.ResumeFromOffset));
                break;
            case FileReject reject when Find(reject.TransferId) is { } item:
                Finish(item, TransferState.Failed, reject.Reason);
                break;
            case FileChunk chunk when Find(chunk.TransferId) is { IsOutgoing: false, State: TransferState.Active, Stream: { } stream } item:
                await WriteAsync(item, stream, chunk).ConfigureAwait(false);
                break;
            case FileAck ack when Find(ack.TransferId) is { IsOutgoing: true } item:
                Interlocked.Exchange(ref item.Acked, ack.AckedOffset);
                item.AckSignal.Release();
                break;
            case FileComplete complete when Find(complete.TransferId) is { IsOutgoing: true } item:
                var same = complete.Verified && complete.Sha256.AsSpan().SequenceEqual(item.Sha256);
                Finish(item, same ? TransferState.Completed : TransferState.Failed,
                    same ? null : "The file arrived damaged: the receiver's SHA-256 does not match.");
                break;
            case FileCancel cancel when Find(cancel.TransferId) is { } item:
                Finish(item, TransferState.Cancelled, string.IsNullOrEmpty(cancel.Reason) ? "Cancelled by the other side." : cancel.Reason);
                break;
            case FileListRequest list when _isHost:
                _channel.Send(List(list.RelativePath));
                break;
            case FileListResponse listing:
                lock (_listings) _listings.Find(x => x.Path == listing.RelativePath).Reply?.TrySetResult(listing);
                break;
        }
    }

    /// <summary>Hashes a file and offers it; the item is sent once the other side accepts.</summary>
    private async Task<FileTransferItem> OfferAsync(Guid id, string path, string name, TransferDirection direction)
    {
        byte[] sha;
        long size;
        await using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true))
        {
            size = file.Length;
            sha = await SHA256.HashDataAsync(file).ConfigureAwait(false);
        }
        var item = Add(new FileTransferItem(id, name, isOutgoing: true) { Path = path, Size = size, Sha256 = sha });
        if (item.State != TransferState.Active) return item;
        _channel.Send(new FileOffer
        {
            TransferId = id,
            Direction = direction,
            FileName = name,
            Size = size,
            Sha256 = sha,
            ChunkSize = ProtocolConstants.DefaultFileChunkSize,
        });
        return item;
    }

    /// <summary>The host's side of a download request.</summary>
    private async Task ServeAsync(FileOffer request)
    {
        var path = Resolve(request.FileName);
        try
        {
            if (path is null || !File.Exists(path))
                _channel.Send(new FileReject { TransferId = request.TransferId, Reason = path is null ? OutsideRoot : "The file was not found." });
            else
                await OfferAsync(request.TransferId, path, request.FileName, TransferDirection.ToViewer).ConfigureAwait(false);
        }
        catch (Exception ex) when (_channel.IsOpen)
        {
            _logger.LogDebug(ex, "Serving {Name} failed", request.FileName);
            _channel.Send(new FileReject { TransferId = request.TransferId, Reason = ex.Message });
        }
    }

    /// <summary>An offer to this side: the host takes any, the viewer only what it asked for.</summary>
    private async Task ReceiveAsync(FileOffer offer)
    {
        var requested = Find(offer.TransferId);
        var path = Resolve(requested?.FileName ?? offer.FileName);
        var reason = path is null ? OutsideRoot
            : path == Root || Directory.Exists(path) ? "The name is a folder."
            : !_isHost && requested is not { IsOutgoing: false, State: TransferState.Active, Stream: null } ? "This file was not requested."
            : _isHost && requested is not null ? "The transfer already exists."
            : offer.Size < 0 ? "The size is not valid." : null;
        if (reason is not null)
        {
            _channel.Send(new FileReject { TransferId = offer.TransferId, Reason = reason });
            if (requested is { IsOutgoing: false }) Finish(requested, TransferState.Failed, reason);
            return;
        }
        var item = requested ?? Add(new FileTransferItem(offer.TransferId, Path.GetFileName(path!), isOutgoing: false));
        item.Size = offer.Size;
        item.Sha256 = offer.Sha256;
        item.Path = path!;
        item.PartPath = $"{path}.{offer.TransferId:N}.part";
        Directory.CreateDirectory(Path.GetDirectoryName(path!)!);
        item.Stream = new FileStream(item.PartPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        item.Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        _channel.Send(new FileAccept { TransferId = item.Id, ResumeFromOffset = 0 });
        ProgressChanged?.Invoke(item);
        if (item.Size == 0) await CompleteAsync(item, item.Stream).ConfigureAwait(false);
    }

    private async Task WriteAsync(FileTransferItem item, FileStream stream, FileChunk chunk)
    {
        if (chunk.Offset != item.Transferred || chunk.Offset + chunk.Data.Length > item.Size)
        {
            Finish(item, TransferState.Failed, "The sender's data did not fit the file.", notifyPeer: true);
            return;
        }
        await stream.WriteAsync(chunk.Data).ConfigureAwait(false);
        item.Hash!.AppendData(chunk.Data);
        item.Transferred += chunk.Data.Length;
        if (++item.ChunksSinceAck >= ProtocolConstants.FileAckEveryChunks)
        {
            item.ChunksSinceAck = 0;
            _channel.Send(new FileAck { TransferId = item.Id, AckedOffset = item.Transferred });
        }
        ProgressChanged?.Invoke(item);
        if (item.Transferred == item.Size) await CompleteAsync(item, stream).ConfigureAwait(false);
    }

    /// <summary>All bytes are in: reports the hash, keeps the file only when it matches the offer.</summary>
    private async Task CompleteAsync(FileTransferItem item, FileStream stream)
    {
        await stream.DisposeAsync().ConfigureAwait(false);
        var sha = item.Hash!.GetHashAndReset();
        var verified = sha.AsSpan().SequenceEqual(item.Sha256);
        // The file is in place before the sender hears of it.
        if (verified)
        {
            try { File.Move(item.PartPath, item.Path, overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Finish(item, TransferState.Failed, ex.Message, notifyPeer: true);
                return;
            }
        }
        Finish(item, verified ? TransferState.Completed : TransferState.Failed,
            verified ? null : "The file arrived damaged: its SHA-256 does not match the sender's.");
        _channel.Send(new FileComplete { TransferId = item.Id, Sha256 = sha, Verified = verified });
    }

    /// <summary>Sends the chunks, at most twice the ack interval ahead of the receiver.</summary>
    private async Task SendChunksAsync(FileTransferItem item, long from)
    {
        const int chunkSize = ProtocolConstants.DefaultFileChunkSize;
        const long window = 2L * ProtocolConstants.FileAckEveryChunks * chunkSize;
        var token = item.Stop.Token;
        try
        {
            await using var file = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
            file.Position = from;
            item.Transferred = from;
            Interlocked.Exchange(ref item.Acked, from);
            while (item.Transferred < item.Size)
            {
                while (item.Transferred - Interlocked.Read(ref item.Acked) > window)
                    await item.AckSignal.WaitAsync(token).ConfigureAwait(false);
                var data = new byte[(int)Math.Min(chunkSize, item.Size - item.Transferred)];
                await file.ReadExactlyAsync(data, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                _channel.Send(new FileChunk { TransferId = item.Id, Offset = item.Transferred, Data = data });
                item.Transferred += data.Length;
                ProgressChanged?.Invoke(item);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A channel closed under the loop is the session ending, not a failed file.
            if (_channel.IsOpen) Finish(item, TransferState.Failed, ex.Message, notifyPeer: true);
            else Finish(item, TransferState.Cancelled, "The session ended.");
        }
    }

    private FileListResponse List(string relativePath)
    {
        var response = new FileListResponse { RelativePath = relativePath };
        var folder = Resolve(relativePath);
        if (folder is null) response.Error = OutsideRoot;
        else if (!Directory.Exists(folder)) response.Error = "The folder does not exist.";
        else
            response.Entries = [.. new DirectoryInfo(folder).EnumerateFileSystemInfos().Select(x => new FileEntry
            {
                Name = x.Name,
                IsDirectory = x is DirectoryInfo,
                Size = x is FileInfo f ? f.Length : 0,
                ModifiedUtc = x.LastWriteTimeUtc,
            })];
        return response;
    }

    /// <summary>The full path of a name under <see cref="Root"/>; null when it is rooted or leaves it.</summary>
    private string? Resolve(string relative)
    {
        if (Path.IsPathRooted(relative)) return null;
        var full = Path.GetFullPath(Path.Combine(Root, relative));
        return full == Root || full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private FileTransferItem Add(FileTransferItem item)
    {
        lock (_items) _items.Add(item);
        ProgressChanged?.Invoke(item);
        // Added while the session was ending: Dispose may not have seen it.
        if (Volatile.Read(ref _disposed) == 1) Finish(item, TransferState.Cancelled, "The session ended.");
        return item;
    }

    private FileTransferItem? Find(Guid id)
    {
        lock (_items) return _items.Find(x => x.Id == id);
    }

    /// <summary>Ends a transfer once; a receiver's part file goes unless the file arrived verified.</summary>
    private void Finish(FileTransferItem item, TransferState state, string? error, bool notifyPeer = false)
    {
        lock (item)
        {
            if (item.State != TransferState.Active) return;
            item.State = state;
            item.Error = error;
        }
        item.Stop.Cancel();
        if (notifyPeer && _channel.IsOpen)
        {
            try { _channel.Send(new FileCancel { TransferId = item.Id, Reason = error ?? "" }); }
            catch (InvalidOperationException) { }
        }
        if (!item.IsOutgoing && state != TransferState.Completed && item.PartPath.Length > 0)
        {
            try
            {
                item.Stream?.Dispose();
                File.Delete(item.PartPath);
            }
            catch (IOException ex) { _logger.LogDebug(ex, "Partial file {Path} not removed", item.PartPath); }
        }
        _logger.LogInformation("File transfer {Name} {State} {Error}", item.FileName, state, error);
        item.Done.TrySetResult(error ?? (state == TransferState.Completed ? null : state.ToString()));
        ProgressChanged?.Invoke(item);
    }
}
