using Microsoft.Extensions.Logging;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// The retry loop the HID services share: an attempt that returns null, or throws an
/// IOException or TimeoutException, is tried again after a pause, up to maxAttempts in all.
/// </summary>
internal static class HidRetry
{
    public static T? Run<T>(Func<T?> operation, int maxAttempts, int retryDelayMs,
        ILogger? logger, string tag, string devicePath, CancellationToken cancellationToken)
    {
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                logger?.LogInformation("[{Tag}] cancelled before attempt {Attempt}", tag, attempt);
                return default;
            }
            if (attempt > 1)
            {
                logger?.LogInformation("[{Tag}] retry {Attempt}/{Max}", tag, attempt, maxAttempts);
                Thread.Sleep(retryDelayMs);
            }
            try
            {
                var result = operation();
                if (result is not null) return result;
            }
            catch (IOException ex)
            {
                logger?.LogWarning("[{Tag}] I/O error on {Path}: {Msg}", tag, devicePath, ex.Message);
            }
            catch (TimeoutException)
            {
                logger?.LogWarning("[{Tag}] timed out on {Path}", tag, devicePath);
            }
        }
        return default;
    }
}
