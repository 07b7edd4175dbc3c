using Microsoft.Extensions.Logging;

namespace TaltaVel.Client.Core;

/// <summary>Steps that run on while their caller goes on.</summary>
public static class Background
{
    /// <summary>Lets the task run on unawaited; a failure is logged.</summary>
    public static void Fire(this ILogger logger, Task task, string what) => task.ContinueWith(
        t => logger.LogWarning(t.Exception, "{What} failed", what), TaskContinuationOptions.OnlyOnFaulted);
}
