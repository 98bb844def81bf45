using System.Threading.Tasks;

namespace RenlaNor.App.Services;

/// <summary>
/// Drives account-level settings sync between the local SQLite mirror and the
/// settings-service.
/// </summary>
public interface ISettingsSyncService
{
    /// <summary>
    /// Upgrade guest → account: the just-registered/logged-in customer takes
    /// over the guest's settings.
    /// </summary>
    Task OnGuestUpgradedAsync(int customerId, CancellationToken ct = default);

    /// <summary>
    /// Takes the same customer id as OnGuestUpgradedAsync; only the latter is documented to take
    /// over the guest's settings.
    /// </summary>
    Task OnSignedInAsync(int customerId, CancellationToken ct = default);

    /// <summary>
    /// The current pull operation.
    /// </summary>
    Task PullTask { get; }

    /// <summary>
    /// Raised when a pull merged at least one update from the server.
    /// </summary>
    event Action PullCompletedWithChanges;

    /// <summary>
    /// Raised after a sync completes.
    /// </summary>
    event Action SyncCompleted;

    /// <summary>
    /// Raised when a pull carried server notifications.
    /// </summary>
    event Action NotificationsPulled;
}
