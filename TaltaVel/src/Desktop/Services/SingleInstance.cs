using System.IO;
using System.IO.Pipes;
using System.Text;
using Serilog;

namespace TaltaVel.Desktop.Services;

/// <summary>
/// One TaltaVel.exe per Windows session: a single process owns both
/// roles and the tray. A link or activation that starts another process
/// hands its arguments to the running one instead, over a pipe closed
/// the moment it is read.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The mutex is session-local, but pipe names are not scoped, so the domain and user name keep
    /// them apart between accounts.
    /// </summary>
    static readonly string Name = "TaltaVel.Desktop-"
        + Environment.UserDomainName + "-" + Environment.UserName;

    readonly Mutex _mutex;
    readonly CancellationTokenSource _stop = new();

    SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <returns>null when another instance already owns the product –
    /// after the arguments have been handed to it, so the caller has
    /// nothing left to start.</returns>
    public static SingleInstance? TryAcquire(string[] args)
    {
        // Local scope: one instance per Windows session.
        var mutex = new Mutex(true, "Local\\" + Name, out var owner);
        if (owner)
            return new SingleInstance(mutex);

        mutex.Dispose();
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 3 seconds; if the owner is not listening yet, the arguments are lost and
            // only logged.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            // Newline is the separator, so newlines inside an argument become spaces: ["a",
            // "b\nc"] is sent as "a\nb c".
            writer.Write(string.Join('\n', args.Select(a => a.Replace('\n', ' '))));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                      or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not reach the running TaltaVel");
        }

        // Also null when the hand-off failed, so the caller never starts a second owner.
        return null;
    }

    /// <summary>Serves invocations from every later process until disposed.</summary>
    public void Listen(Action<string[]> onArgs)
    {
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // One server at a time, recreated on each pass; a client that connects between
                    // passes is retried within its 3 second timeout.
                    await using var pipe = new NamedPipeServerStream(
                        Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    var text = await reader.ReadToEndAsync(_stop.Token);
                    // Empty input yields no arguments instead of [""]. The callback runs on a pool
                    // thread.
                    onArgs(text.Length == 0
                        ? []
                        : text.Split('\n'));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException ex)
                {
                    // A broken client connection is logged, and the loop continues with the next
                    // one.
                    Log.Debug(ex, "Single-instance pipe error");
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not owned by this thread – nothing to release.
        }

        _mutex.Dispose();
    }
}
