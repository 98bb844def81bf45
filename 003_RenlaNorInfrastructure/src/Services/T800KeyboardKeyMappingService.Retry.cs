namespace RenlaNor.Infrastructure.Services;

public partial class T800KeyboardKeyMappingService
{
    // A null attempt, an I/O error or a timeout is retried; see HidRetry.
    private T? WithRetry<T>(Func<T?> operation, string tag, CancellationToken cancellationToken) =>
        Classes.HidRetry.Run(operation, MaxAttempts, RetryDelayMs, _logger, $"{_tag} {tag}", _device.DevicePath, cancellationToken);
}
