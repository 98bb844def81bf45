using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

public class HomeViewModel : ViewModelBase, IOwnerScopedState
{
    private readonly IUsbHidDeviceService _usbHidDeviceService;
    private readonly SessionService _session;
    private readonly LocalStorageService _localStorage;
    private readonly IServiceProvider _services;
    private readonly UserProfile _user;
    private readonly ILogger<HomeViewModel> _logger;
    private readonly SystemNotificationService _systemNotifications;

    private readonly ICurrentOwnerProvider _ownerProvider;
    private readonly AudioMuteMonitor? _audioMuteMonitor;

    private SettingsOwner? CurrentOwner => _ownerProvider.GetCurrent();

    /// <summary>Which device is waiting for delete confirmation.</summary>
    public DeviceCardViewModel? PendingDeleteCard { get => _pendingDeleteCard; private set => SetProperty(ref _pendingDeleteCard, value); }

    /// <summary>
    /// A device can be HID-connected but not query-ready yet at the moment of the first
    /// battery query, so the query is retried a few times before giving up.
    /// </summary>
    private const int BatteryRetryCount = 3;
    private static readonly TimeSpan BatteryRetryDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan BatteryPollInterval = TimeSpan.FromSeconds(60);
    private DispatcherTimer? _batteryPollTimer;
    private bool _batteryPolling;
    /// Consecutive no-reading polls required before a shown battery value is cleared;
    /// any real reading resets the streak.
    private const int BatteryMissesBeforeClearing = 2;
    private readonly Dictionary<(int VendorId, int ProductId, string DeviceKey), int> _batteryMissStreak = new();

    /// Devices for which every query attempt returned no battery — stop querying them.
    private readonly ConcurrentDictionary<(int VendorId, int ProductId), byte> _knownNoBattery = new();

    /// Low-battery band already announced, keyed by the card's settings identity.
    private readonly Dictionary<(int VendorId, int ProductId, string DeviceKey), int> _lowBatteryAnnouncedBand = new();

    // ── Delete confirmation ─────────────────────────────────────────────

    private DeviceCardViewModel? _pendingDeleteCard;
    private bool _isNotificationsOpen;
    private bool _isLogoutConfirmOpen;

    // ── Contact us ──────────────────────────────────────────────────────

    private string _contactUsEmail = string.Empty;
    private string _contactUsTopic = string.Empty;
    private string _contactUsMessage = string.Empty;
    internal const int ContactUsTopicMin = 3;
    internal const int ContactUsTopicMax = 100;
    internal const int ContactUsMessageMin = 10;
    internal const int ContactUsMessageMax = 2000;
    private bool _isContactUsOpen;
    private string? _contactUsError;
    private bool _contactUsSending;

    // The spinner steps through four frames; at least one full cycle is shown per send.
    private const int ContactUsSpinnerFrameMs = 250;
    private const int ContactUsSpinnerMinFrames = 4;
    private static readonly HomeViewModel.NotificationIcon ContactUsSentIcon =
        HomeViewModel.NotificationIcon.ForType("contact");
    // Wait budget for a user watching the spinner.
    private static readonly TimeSpan ContactUsSendTimeout = TimeSpan.FromSeconds(15);
    private int _contactUsSpinnerFrame;

    // ── Avatar / guest / notifications ──────────────────────────────────

    private Bitmap? _avatarImage;
    private AddDeviceCardViewModel? _addDeviceCard;

    private int _notificationsLoadGeneration;
    private bool _ownerEverResolved;
    private bool _suppressNotificationReadWrites;

    private SettingsOwner? _lastRestoredOwner;
    private SettingsOwner? _lastLitOwner;

    public ObservableCollection<ViewModelBase> Devices { get; } = new();
    public ObservableCollection<NotificationItemViewModel> Notifications { get; } = new();

    /// <summary>
    /// The flat <see cref="Notifications"/> list bucketed under date headers.
    /// </summary>
    public ObservableCollection<NotificationGroupViewModel> NotificationGroups { get; } = new();

    /// <summary>The most recent queued notification persist, for tests to await.</summary>
    internal Task LastNotificationPersist { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The most recent queued <see cref="LoadNotificationsForOwner"/> load, for tests to await.
    /// </summary>
    internal Task NotificationsLoaded { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The most recent queued guest-session-expiry announcement, for tests to await.
    /// </summary>
    internal Task LastSessionExpiryAnnouncement { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Dispatcher hook: production posts onto the Avalonia dispatcher; tests swap it to
    /// run inline.
    /// </summary>
    internal Action<Action> PostToUi { get; set; } =
        action => global::Avalonia.Threading.Dispatcher.UIThread.Post(action);

    /// <summary>Serializes device events against each other.</summary>
    private readonly SemaphoreSlim _eventGate = new(1, 1);

    private readonly HashSet<(int FromVendorId, int ToVendorId, int ProductId)> _settingsVendorRekeyed = new();
    private readonly Lock _settingsVendorRekeyGate = new();

    internal static readonly string[] LowBatteryTriggerProperties =
    {
        nameof(DeviceCardViewModel.BatteryLevel),
        nameof(DeviceCardViewModel.IsCharging),
        nameof(DeviceCardViewModel.Connected),
        nameof(DeviceCardViewModel.HasBattery),
    };

    public IRelayCommand ConfirmDeleteCommand { get; }
    public IRelayCommand CancelDeleteCommand { get; }
    public IRelayCommand ToggleNotificationsCommand { get; }
    public IRelayCommand CloseNotificationsCommand { get; }
    public IRelayCommand MarkAllNotificationsReadCommand { get; }
    public IRelayCommand DeleteAllNotificationsCommand { get; }
    public IRelayCommand LogoutCommand { get; }
    public IRelayCommand ConfirmLogoutCommand { get; }
    public IRelayCommand CancelLogoutCommand { get; }
    public IRelayCommand CancelContactUsCommand { get; }
    public IAsyncRelayCommand SendContactUsCommand { get; }

    public event Action? LogoutRequested;

    public HomeViewModel(
        IUsbHidDeviceService usbDeviceService,
        SessionService session,
        LocalStorageService localStorage,
        UserProfile user,
        IServiceProvider services,
        SystemNotificationService systemNotifications,
        ICurrentOwnerProvider ownerProvider,
        ILogger<HomeViewModel> logger,
        AudioMuteMonitor? audioMuteMonitor = null,
        ISettingsSyncService? settingsSync = null)
    {
        _usbHidDeviceService = usbDeviceService ?? throw new ArgumentNullException(nameof(usbDeviceService));
        _session = session;
        _localStorage = localStorage;
        _user = user;
        _services = services;
        _systemNotifications = systemNotifications;
        _ownerProvider = ownerProvider;
        _audioMuteMonitor = audioMuteMonitor;
        _logger = logger;

        // A pull that brought in notifications for a signed-in user reloads the list
        // from local storage. Guests never sync.
        if (settingsSync != null) {
            // Marshalled to the UI thread because Notifications is bound to the view.
            settingsSync.NotificationsPulled += () => PostToUi(() => {
                var owner = CurrentOwner;
                if (owner is { Kind: "user" })
                    LoadNotificationsForOwner();
            });
        }

        // Live greeting; a new customer id means a new owner whose connected devices
        // need restoring.
        _user.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UserProfile.DisplayName))
            {
                OnPropertyChanged(nameof(GreetingText));
                OnPropertyChanged(nameof(UserName));
            }
            if (e.PropertyName == nameof(UserProfile.CustomerId))
                RestoreConnectedDevicesForNewOwner();
        };
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        _session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SessionService.IsGuest))
                RestoreConnectedDevicesForNewOwner();
        };

        ConfirmDeleteCommand = new RelayCommand(ExecuteConfirmDelete);
        CancelDeleteCommand = new RelayCommand(() => PendingDeleteCard = null);
        ToggleNotificationsCommand = new RelayCommand(() => IsNotificationsOpen = !IsNotificationsOpen);
        CloseNotificationsCommand = new RelayCommand(() => IsNotificationsOpen = false);
        MarkAllNotificationsReadCommand = new RelayCommand(() =>
        {
            // One storage write for the whole list instead of one per item.
            _suppressNotificationReadWrites = true;
            try
            {
                foreach (var n in Notifications)
                    n.IsRead = true;
            }
            finally
            {
                _suppressNotificationReadWrites = false;
            }
            if (CurrentOwner is { } batchOwner)
                EnqueueStorageWrite(() => _localStorage.SetAllNotificationsRead(
                    batchOwner.Kind, batchOwner.Id));
        });
        DeleteAllNotificationsCommand = new RelayCommand(() =>
        {
            foreach (var n in Notifications)
            {
                // Unhooked first so setting IsDeleted or clearing the list does not trigger
                // per-item writes; IsDeleted also makes a pending insert remove its row.
                n.PropertyChanged -= OnNotificationItemPropertyChanged;
                n.IsDeleted = true;
            }
            Notifications.Clear();
            NotificationGroups.Clear();
            if (CurrentOwner is { } owner)
                EnqueueStorageWrite(() =>
                    _localStorage.DeleteAllNotifications(owner.Kind, owner.Id));
            RaiseNotificationCountsChanged();
        });
        LogoutCommand = new RelayCommand(() => IsLogoutConfirmOpen = true);
        CancelLogoutCommand = new RelayCommand(() => IsLogoutConfirmOpen = false);
        CancelContactUsCommand = new RelayCommand(() =>
        {
            // Closing is ignored while a send is running.
            if (ContactUsCanCancel(_contactUsSending))
                IsContactUsOpen = false;
        });
        SendContactUsCommand = new AsyncRelayCommand(SendContactUsAsync);
        ConfirmLogoutCommand = new RelayCommand(() =>
        {
            IsLogoutConfirmOpen = false;
            LogoutRequested?.Invoke();
        });

        // On a switch to a guest session, re-persist the current cards into that session
        // and reload the notification list for the new owner.
        _session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SessionService.IsGuest))
                return;
            OnPropertyChanged(nameof(IsGuest));
            if (_session.IsGuest)
            {
                // The previous owner's storage ids do not belong to the guest session, so zeroing
                // them makes RegisterExistingCardsInSession store every card as new.
                foreach (var card in Devices.OfType<DeviceCardViewModel>())
                    card.StorageId = 0;
                RegisterExistingCardsInSession();
                LoadNotificationsForOwner();
            }
        };

        // New-version notification: subscribe for the push and replay a result that
        // was already known at construction time.
        var updates = services.GetService<UpdateCheckService>();
        if (updates != null)
        {
            updates.UpdateAvailable += OnUpdateAvailable;
            // Replays an update already known at construction, so it is not missed before
            // subscription.
            if (updates.LatestKnownUpdate is { } known)
                OnUpdateAvailable(known);
        }

        // Guest-session expiry: subscribe for the warning and replay one already due.
        _session.SessionExpiringSoon += OnSessionExpiringSoon;
        // Replays a warning already due at construction.
        if (_session.ExpiryWarningDue)
            OnSessionExpiringSoon();

        Devices.CollectionChanged += OnDevicesCollectionChanged;

        LoadDevices();
        LoadNotificationsForOwner();
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(GreetingText));

        foreach (var card in Devices.OfType<DeviceCardViewModel>())
            card.RefreshLocalizedText();
        RefreshNotificationGroupHeaders();
    }

    private static readonly HomeViewModel.NotificationIcon DefaultIcon =
        HomeViewModel.NotificationIcon.ForType("info");

    private static readonly HomeViewModel.NotificationIcon DeviceConnectedIcon =
        HomeViewModel.NotificationIcon.ForType("device_connected");

    private static readonly HomeViewModel.NotificationIcon DeviceDisconnectedIcon =
        HomeViewModel.NotificationIcon.ForType("device_disconnected");

    private static readonly HomeViewModel.NotificationIcon LowBatteryIcon =
        HomeViewModel.NotificationIcon.ForType("low_battery");

    private static readonly HomeViewModel.NotificationIcon AppUpdateIcon =
        HomeViewModel.NotificationIcon.ForType("app_update");

    private static readonly HomeViewModel.NotificationIcon SessionExpiringIcon =
        HomeViewModel.NotificationIcon.ForType("session");

    private void OnUpdateAvailable(AppUpdateInfo update)
    {
        var message = string.Format(
            LocalizationManager.GetString("AppUpdate_AvailableBody_Format"),
            update.Version);
        var title = LocalizationManager.GetString("AppUpdate_AvailableTitle");

        AddNotification(title, message, AppUpdateIcon);

        _services.GetService<NotificationService>()?.Show(message);
        _systemNotifications.Show(title, message);
    }

    // ── Guest session expiry ────────────────────────────────────────────

    private void OnSessionExpiringSoon()
    {
        // Acknowledged even for a signed-in session, so the warning is not replayed.
        _session.AcknowledgeExpiryWarning();

        // Guest mode only: a signed-in session is not scheduled for deletion.
        if (!_session.IsGuest)
            return;

        LastSessionExpiryAnnouncement = AnnounceSessionExpiringAsync();
    }

    /// <summary>
    /// Announces the warning once. The sent flag is read and written together on the
    /// storage thread, and only the caller that flipped it announces.
    /// </summary>
    private async Task AnnounceSessionExpiringAsync()
    {
        bool first;
        try
        {
            // Checking and setting run as one action on the storage thread, so concurrent callers
            // cannot both see "not sent".
            first = await _localStorage.RunOnStorageAsync(() =>
                !_localStorage.GetSessionExpiryWarningSent()
                && _localStorage.SetSessionExpiryWarningSent() > 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record the guest session expiry warning.");
            return;
        }
        if (!first)
            return;

        var leadHours = WarningLeadHours(AppSettings.SessionExpiryWarningMinutes);
        var title = LocalizationManager.GetString("Notification_GuestSessionExpiringTitle");
        var message = string.Format(
            LocalizationManager.GetString("Notification_GuestSessionExpiringBody_Format"),
            leadHours);

        try
        {
            PostToUi(() =>
            {
                AddNotification(title, message, SessionExpiringIcon);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add the guest session expiry warning notification.");
        }
    }

    /// <summary>
    /// Warning lead in whole hours for the notification body, never less than one.
    /// </summary>
    internal static int WarningLeadHours(int minutes)
        => Math.Max(1, minutes / 60);

    // ── Device list ─────────────────────────────────────────────────────

    public void LoadDevices()
    {
        if (_session.CurrentSession is { } session)
        {
            foreach (var record in session.SnapshotDevices())
                Devices.Add(RecordToViewModel(record));
        }
        else if (CurrentOwner is { Kind: "user" } owner)
        {
            // Non-user sessions do not persist user-owned device cards.
            foreach (var record in _localStorage.GetDevices(owner.Kind, owner.Id))
                Devices.Add(RecordToViewModel(record));
        }

        _addDeviceCard = _services.GetRequiredService<AddDeviceCardViewModel>();
        _addDeviceCard.DeviceAdded += OnDeviceAdded;
        SyncAddDeviceCard();
    }

    /// <summary>
    /// Re-syncs the add-device card at the next dispatcher pass; coalesced so a burst of
    /// changes schedules one pass, not one per change.
    /// </summary>
    private int _addDeviceCardSyncPending;

    private void OnDevicesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only the first change since the last pass posts a sync; later changes see the flag
        // already set and return, so a burst of inserts and removes schedules a single pass.
        if (Interlocked.Exchange(ref _addDeviceCardSyncPending, 1) == 1) return;

        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before syncing, so a change made by the sync itself, such as
            // adding or removing the add-device card, schedules one further pass that then finds
            // nothing to do.
            Volatile.Write(ref _addDeviceCardSyncPending, 0);
            SyncAddDeviceCard();
        });
    }

    /// <summary>
    /// The add-device card is a placeholder, not a device: it is shown exactly when no
    /// device cards are.
    /// </summary>
    private void SyncAddDeviceCard()
    {
        if (_addDeviceCard == null) return;

        var hasDeviceCards = Devices.OfType<DeviceCardViewModel>().Any();
        var present = Devices.Contains(_addDeviceCard);

        if (!hasDeviceCards && !present)
            Devices.Add(_addDeviceCard);
        else if (hasDeviceCards && present)
            Devices.Remove(_addDeviceCard);
    }

    /// <summary>
    /// Owner handoff under the same VM instance: for a signed-in user or a resumed guest, seeds the stored
    /// low-battery bands into the on-screen cards, re-persists those cards under the new
    /// owner, and inserts the owner's stored cards that are not already on screen ahead
    /// of the add-device card. Then resets the contact form and reloads notifications.
    /// </summary>
    public void ReloadOwnerScopedState()
    {
        if (CurrentOwner is { } owner)
        {
            var persisted = _localStorage.GetDevices(owner.Kind, owner.Id);
            // Taken before new cards are inserted, so only cards present at the handoff count as
            // already on screen.
            var onScreen = Devices.OfType<DeviceCardViewModel>().Select(CardKey.From).ToList();

            foreach (var card in Devices.OfType<DeviceCardViewModel>())
            {
                var matchableOnScreen = new[] { CardKey.From(card) };
                foreach (var record in persisted)
                {
                    if (record.LowBatteryAnnouncedBand > 0
                        && IsRepresentedOnScreen(record, matchableOnScreen))
                        SeedLowBatteryBand(card, record.LowBatteryAnnouncedBand);
                }
            }

            foreach (var card in Devices.OfType<DeviceCardViewModel>().ToList())
            {
                // The new owner's stored row of the card is updated; else a zero id makes
                // PersistDeviceCard add a new row under the new owner instead of updating the old
                // owner's row.
                card.StorageId = persisted.FirstOrDefault(r => IsRepresentedOnScreen(r, [CardKey.From(card)]))?.Id ?? 0;
                PersistDeviceCard(card);
            }
            // Insert the loaded cards immediately before the add-device card so it stays last.
            var addCard = Devices.OfType<AddDeviceCardViewModel>().FirstOrDefault();
            foreach (var record in persisted)
            {
                // Stored cards already on screen are skipped, so a connected device never shows
                // twice.
                if (IsRepresentedOnScreen(record, onScreen))
                    continue;

                ViewModelBase vm = RecordToViewModel(record);
                int insertAt = addCard != null ? Devices.IndexOf(addCard) : Devices.Count;
                Devices.Insert(insertAt, vm);
            }
        }

        ResetContactUsOwnerState();
        LoadNotificationsForOwner();
    }

    /// <summary>
    /// Removes the disconnected device cards together with their low-battery and
    /// battery-miss state, resets the contact form and reloads notifications.
    /// Connected cards stay.
    /// </summary>
    public void ClearOwnerScopedState()
    {
        // Connected cards stay across the handoff; ReloadOwnerScopedState persists them again
        // under the next owner.
        foreach (var card in Devices.OfType<DeviceCardViewModel>()
            .Where(c => !c.Connected).ToList())
        {
            Devices.Remove(card);
            _lowBatteryAnnouncedBand.Remove(LowBatteryIdentity(card));
            _batteryMissStreak.Remove((card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty));
        }

        ResetContactUsOwnerState();
        // The header's picture was the previous owner's.
        AvatarImage = null;
        LoadNotificationsForOwner();
    }

    /// The email field is prefilled from the signed-in owner, so a handoff must not
    /// leave the previous owner's address in it.
    private void ResetContactUsOwnerState()
    {
        ContactUsEmail = string.Empty;
        ContactUsError = null;
    }

    // ── Start / Stop ────────────────────────────────────────────────────

    private void SubscribeDeviceEvents()
    {
        _usbHidDeviceService.DeviceFound += UsbHidDeviceService_DeviceFound;
        _usbHidDeviceService.NotifyError += UsbHidDeviceService_NotifyError;
        _usbHidDeviceService.BatteryChanged += OnBatteryChanged;
        _usbHidDeviceService.HostAvailabilityChanged += OnHostAvailabilityChanged;
    }

    private void UnsubscribeDeviceEvents()
    {
        _usbHidDeviceService.DeviceFound -= UsbHidDeviceService_DeviceFound;
        _usbHidDeviceService.NotifyError -= UsbHidDeviceService_NotifyError;
        _usbHidDeviceService.BatteryChanged -= OnBatteryChanged;
        _usbHidDeviceService.HostAvailabilityChanged -= OnHostAvailabilityChanged;
    }

    public void Start()
    {
        SubscribeDeviceEvents();
        _usbHidDeviceService.StartCommunication();

        _batteryPollTimer = new DispatcherTimer { Interval = BatteryPollInterval };
        // The tick handler runs on the dispatcher thread, which the poll guard relies on.
        _batteryPollTimer.Tick += (_, _) => PollBatteriesGuardedAsync();
        _batteryPollTimer.Start();
    }

    /// Skips a tick while the previous poll is still running. The flag is checked and set
    /// synchronously on the dispatcher thread and cleared when the poll completes.
    private async Task PollBatteriesGuardedAsync()
    {
        // Polls can take longer than 60 seconds with slow devices; a tick during a poll is
        // skipped.
        if (_batteryPolling) return;
        _batteryPolling = true;
        try { await PollBatteriesAsync(); }
        finally { _batteryPolling = false; }
    }

    public void Stop()
    {
        UnsubscribeDeviceEvents();
        _usbHidDeviceService.StopCommunication();
        _batteryPollTimer?.Stop();
        _batteryPollTimer = null;
        _audioMuteMonitor?.Stop();
    }

    private async void UsbHidDeviceService_DeviceFound(object? sender, SubscribeOnDevicesResponse response)
    {
        // Device events are handled one at a time; a catalog sync and a hotplug event would
        // otherwise both see the card as missing and each create one.
        await _eventGate.WaitAsync();
        try
        {
            // Event failures are logged and the gate is always released, so one bad event does not
            // stop later ones.
            if (response.SenderType == SenderType.Usb)
                await HandleUsbHidDeviceFoundAsync(response.HidEntries.ToList());

            if (response.SenderType == SenderType.Bluetooth)
                await HandleBluetoothDeviceFoundAsync(response.BluetoothEntry);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling device event ({SenderType})", response.SenderType);
        }
        finally
        {
            _eventGate.Release();
        }
    }

    private async Task HandleUsbHidDeviceFoundAsync(List<HidDeviceResponse> devicesModels)
    {
        var allCards = Devices.OfType<DeviceCardViewModel>().ToList();

        // Cards that dropped off HID → inactive, unless a Bluetooth link keeps them live.
        foreach (var card in allCards
            .Where(x => x.Connected && !devicesModels.Any(dm =>
                string.Equals(CardName(dm.CatalogEntry, dm.ClientName), x.Name, StringComparison.OrdinalIgnoreCase) &&
                (x.MergeTransports || string.IsNullOrEmpty(x.DeviceKey) ||
                 string.Equals(dm.DeviceKey, x.DeviceKey, StringComparison.OrdinalIgnoreCase)))))
        {
            if (card.BluetoothLinkUp)
            {
                card.HasWire = false;
                card.HasDongle = false;
                card.IsCharging = false;
                card.HasBluetooth = true;
            }
            else
            {
                card.MakeInactive();
                var disconnected = card;
                await Dispatcher.UIThread.InvokeAsync(() =>
                    AddNotification(LocalizationManager.GetString("Notification_DeviceDisconnected"), disconnected.DisplayName, DeviceDisconnectedIcon));
            }
        }

        // Connection icons come from the catalog's ConnectionType — never the Name. Paths are
        // grouped by name and, unless the profile merges transports, by device key.
        foreach (var group in devicesModels
            .Where(dm => !string.IsNullOrEmpty(dm.ClientName))
            .GroupBy(dm => (
                Name: CardName(dm.CatalogEntry, dm.ClientName).ToUpper(),
                DeviceKey: dm.CatalogEntry?.MergeTransports == true ? string.Empty : (dm.DeviceKey ?? string.Empty))))
        {
            var clientName = group.Key.Name;
            var hasWired = false;
            var hasDongle = false;
            var hasBluetoothHid = false;
            var vendorId = 0;
            var productId = 0;
            string routingKey = string.Empty;
            (int VendorId, int ProductId)? batteryLeg = null;

            DeviceCatalogEntry? entry = null;

            foreach (var dm in group)
            {
                // Paths without a catalog entry do not contribute transports, and a group with
                // none of them is skipped below.
                if (dm.CatalogEntry is not { } e) continue;

                // Unparsable ids stay 0; a 0 vendor then blocks the HID battery query and
                // ReapplyOnConnect.
                int.TryParse(dm.VendorId, out var vid);
                int.TryParse(dm.ProductId, out var pid);
                if (!e.BatteryUnsupported)
                    batteryLeg = (vid, pid);

                switch (ParseConnectionType(e.ConnectionType))
                {
                    case DeviceConnectionType.Wired:
                        // Wired legs always take the entry and identity, Bluetooth only without a
                        // wire, and the dongle only when nothing else has.
                        hasWired = true; entry = e; vendorId = vid; productId = pid;
                        routingKey = dm.DeviceKey ?? string.Empty;
                        break;
                    case DeviceConnectionType.Bluetooth:
                        hasBluetoothHid = true;
                        if (!hasWired) { entry = e; vendorId = vid; productId = pid; routingKey = dm.DeviceKey ?? string.Empty; }
                        break;
                    case DeviceConnectionType.Dongle2_4G:
                        hasDongle = true;
                        if (entry == null) { entry = e; vendorId = vid; productId = pid; routingKey = dm.DeviceKey ?? string.Empty; }
                        break;
                }
            }

            if (entry == null) continue;

            // A reconnect lands on the same card: exact routing key first, then a card
            // without a key, then any disconnected card of that name.
            DeviceCardViewModel? found;
            // Routed profiles try the exact key, then a card with no key, then any disconnected
            // card of that name, so a second connected unit does not take over the first one's
            // card.
            if (!entry.MergeTransports)
            {
                found = allCards.FirstOrDefault(x =>
                        string.Equals(x.Name, clientName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.DeviceKey, routingKey, StringComparison.OrdinalIgnoreCase))
                    ?? allCards.FirstOrDefault(x =>
                        string.Equals(x.Name, clientName, StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrEmpty(x.DeviceKey))
                    ?? allCards.FirstOrDefault(x =>
                        string.Equals(x.Name, clientName, StringComparison.OrdinalIgnoreCase) &&
                        !x.Connected);
            }
            else
            {
                found = allCards.FirstOrDefault(x =>
                    string.Equals(x.Name, clientName, StringComparison.OrdinalIgnoreCase));
            }

            // A wired or dongle leg with a known vendor can answer a HID battery query.
            bool hasHidBatterySource = (hasWired || hasDongle) && vendorId > 0;

            if (found != null)
            {
                var wasConnected = found.Connected;
                // Identities are captured before filling so the card is re-saved only when routing
                // or settings identity actually changes.
                var identity = CardIdentity(found);
                var settingsIdentity = SettingsIdentityOf(found);
                FillConnectionCard(found, entry, hasWired, hasDongle, hasBluetoothHid);
                ApplyDeviceIdentity(found, entry, vendorId, productId, routingKey);
                ApplyBatteryLeg(found, batteryLeg);
                HealSettingsVendor(entry);
                // Started without awaiting so the retry delays do not hold the event gate.
                if (ShouldPollHidBattery(found, hasHidBatterySource))
                    _ = RefreshBatteryAsync(found, found.BatteryVendorId, found.BatteryProductId);

                // Persist when the routing or settings identity changed.
                if (CardIdentity(found) != identity || SettingsIdentityOf(found) != settingsIdentity)
                    PersistDeviceCard(found);

                if (!wasConnected && found.Connected)
                {
                    var reconnected = found;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        AddNotification(LocalizationManager.GetString("Notification_DeviceConnected"), reconnected.DisplayName, DeviceConnectedIcon));
                    // Runs only on a disconnected-to-connected change, so a device that is already
                    // live is not re-sent its settings on every hotplug event.
                    ReapplyOnConnect(found);
                }
            }
            else
            {
                // The card type from the catalog picks single or double; anything but "double"
                // gives a single card.
                DeviceCardViewModel deviceCard = (DeviceCardViewModel)_services.GetRequiredService(ParseCardSize(entry.CardType));
                FillConnectionCard(deviceCard, entry, hasWired, hasDongle, hasBluetoothHid);
                ApplyDeviceIdentity(deviceCard, entry, vendorId, productId, routingKey);
                ApplyBatteryLeg(deviceCard, batteryLeg);
                HealSettingsVendor(entry);
                if (ShouldPollHidBattery(deviceCard, hasHidBatterySource))
                    _ = RefreshBatteryAsync(deviceCard, deviceCard.BatteryVendorId, deviceCard.BatteryProductId);
                // Wired before persisting, so the first low-battery check runs with the filled
                // state.
                WireDelete(deviceCard);
                // Persisted before insertion so the card has its storage id when any band is
                // written.
                PersistDeviceCard(deviceCard);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var addDeviceCard = Devices.OfType<AddDeviceCardViewModel>().FirstOrDefault();
                    var insertIndex = addDeviceCard != null ? Devices.IndexOf(addDeviceCard) : Devices.Count;
                    Devices.Insert(insertIndex, deviceCard);
                    AddNotification(LocalizationManager.GetString("Notification_NewDeviceConnected"), deviceCard.DisplayName, DeviceConnectedIcon);
                });
                ReapplyOnConnect(deviceCard);
            }
        }

        await TrackAudioCardsAsync();
    }

    // Lets the audio monitor know about cards that appeared or vanished since the last event.
    private Task TrackAudioCardsAsync() =>
        Dispatcher.UIThread.InvokeAsync(() =>
            _audioMuteMonitor?.Track(Devices.OfType<DeviceCardViewModel>())).GetTask();

    /// <summary>
    /// Routing identity of a card, used to detect that its stored row must be re-saved.
    /// Merge-mode cards are identified by name only.
    /// </summary>
    internal static (string Name, int VendorId, int ProductId, string DeviceKey) CardIdentity(
        string name, int vendorId, int productId, string? deviceKey, bool mergeTransports) =>
        mergeTransports
            ? ((name ?? string.Empty).ToUpperInvariant(), 0, 0, string.Empty)
            : ((name ?? string.Empty).ToUpperInvariant(), vendorId, productId, deviceKey ?? string.Empty);

    private static (string Name, int VendorId, int ProductId, string DeviceKey) CardIdentity(
        DeviceCardViewModel card) =>
        CardIdentity(card.Name, card.VendorId, card.ProductId, card.DeviceKey, card.MergeTransports);

    /// <summary>Where the card's settings are stored.</summary>
    private static (int VendorId, int ProductId, string DeviceKey) SettingsIdentityOf(DeviceCardViewModel card) =>
        (card.SettingsVendorId, card.SettingsProductId, card.SettingsDeviceKey ?? string.Empty);

    /// <summary>
    /// Whether any on-screen card already represents this stored record: same name, and
    /// either a merge-mode card or the same vendor, product and device key.
    /// </summary>
    internal static bool IsRepresentedOnScreen(DeviceRecord record, IReadOnlyCollection<CardKey> onScreen)
    {
        var name = record.Name ?? string.Empty;
        var deviceKey = record.DeviceKey ?? string.Empty;
        foreach (var card in onScreen)
        {
            if (!string.Equals(card.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (card.MergeTransports)
                return true;
            if (card.VendorId == record.VendorId &&
                card.ProductId == record.ProductId &&
                string.Equals(card.DeviceKey, deviceKey, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// For a merge-mode product, every transport vendor whose settings should be re-keyed
    /// to the catalog's settings vendor.
    /// </summary>
    internal static IReadOnlyList<(int FromVendorId, int ToVendorId, int ProductId)> PendingVendorRekeys(
        DeviceCatalogEntry entry)
    {
        // Returns nothing unless the entry merges transports and has a positive settings pair and
        // at least one transport vendor.
        if (!entry.MergeTransports || entry.SettingsVendorId <= 0 || entry.SettingsProductId <= 0
            || entry.TransportVendorIds.Count == 0)
            return Array.Empty<(int, int, int)>();

        List<(int FromVendorId, int ToVendorId, int ProductId)>? rekeys = null;
        foreach (var vendorId in entry.TransportVendorIds)
        {
            if (vendorId <= 0 || vendorId == entry.SettingsVendorId) continue;
            (rekeys ??= new()).Add((vendorId, entry.SettingsVendorId, entry.SettingsProductId));
        }
        return rekeys ?? (IReadOnlyList<(int, int, int)>)Array.Empty<(int, int, int)>();
    }

    /// Moves settings written under a transport's own vendor to the settings vendor —
    /// once per transport vendor per process; a failed re-key is released for a retry.
    private void HealSettingsVendor(DeviceCatalogEntry entry)
    {
        // Each transport vendor other than the settings vendor is re-keyed; for example transports
        // 100 and 200 with settings vendor 100 re-key only 200 to 100.
        foreach (var pass in PendingVendorRekeys(entry))
        {
            bool claimed;
            lock (_settingsVendorRekeyGate)
                claimed = _settingsVendorRekeyed.Add(pass);
            if (!claimed) continue;

            var (from, to, productId) = pass;
            _ = _localStorage.RunOnStorageAsync(() => _localStorage.RekeySettingsVendor(from, to, productId))
                .ContinueWith(t =>
                {
                    _logger.LogError(t.Exception,
                        "Settings-vendor re-key {From}->{To} for product {Product} failed; a later tick retries.",
                        from, to, productId);
                    // Released only on failure, so a later device event runs the re-key again; a
                    // success stays claimed for the process.
                    lock (_settingsVendorRekeyGate)
                        _settingsVendorRekeyed.Remove(pass);
                },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Routing and settings identity of the card. Merge-mode profiles keep settings under
    /// the catalog's settings vendor and product with no device key; routed profiles keep
    /// them under the live pair and the first known routing key.
    /// </summary>
    private static void ApplyDeviceIdentity(DeviceCardViewModel card, DeviceCatalogEntry entry,
        int vendorId, int productId, string routingKey)
    {
        card.VendorId = vendorId;
        card.ProductId = productId;
        card.DeviceKey = routingKey;

        card.MergeTransports = entry.MergeTransports;
        // A merge entry without a positive settings vendor falls back to the live vendor; the
        // settings product is taken as given.
        card.SettingsVendorId = entry.MergeTransports && entry.SettingsVendorId > 0
            ? entry.SettingsVendorId
            : vendorId;
        card.SettingsProductId = entry.MergeTransports ? entry.SettingsProductId : productId;

        if (entry.MergeTransports)
            card.SettingsDeviceKey = string.Empty;
        else if (string.IsNullOrEmpty(card.SettingsDeviceKey))
            card.SettingsDeviceKey = routingKey;
    }

    /// <summary>
    /// The card's name for a leg the host lists: its catalogue entry's DeviceName, as the card takes it.
    /// </summary>
    private static string CardName(DeviceCatalogEntry? entry, string? clientName) =>
        entry is null ? clientName ?? string.Empty
        : string.IsNullOrEmpty(entry.DeviceName) ? entry.Name : entry.DeviceName;

    /// <summary>
    /// The leg the card's battery is read from: a merged card's leg that has one (the Aress P1's
    /// receiver), else the card's own ids.
    /// </summary>
    private static void ApplyBatteryLeg(DeviceCardViewModel card, (int VendorId, int ProductId)? batteryLeg)
    {
        card.SupportsBattery |= batteryLeg is not null;
        (card.BatteryVendorId, card.BatteryProductId) = batteryLeg ?? (card.VendorId, card.ProductId);
    }

    /// <summary>
    /// Re-sends the card's settings to a device that just became reachable. Cards without
    /// a known vendor id have no route yet and are skipped.
    /// </summary>
    private void ReapplyOnConnect(DeviceCardViewModel card, bool resetWhenUnset = false)
    {
        // A card with no positive vendor id has no route and is skipped.
        if (card.VendorId <= 0) return;
        _services.GetRequiredService<DeviceDetailsViewModel>().ReapplyOnConnectAsync(card, resetWhenUnset);
    }

    /// <summary>
    /// True when the current owner differs from the one whose devices were last restored;
    /// false when there is no owner.
    /// </summary>
    internal static bool ShouldRestoreForOwner(SettingsOwner? owner, SettingsOwner? lastRestored) =>
        owner is { } current && !current.Equals(lastRestored);

    /// <summary>
    /// True when settings were last applied for a different, known owner.
    /// </summary>
    internal static bool ShouldResetUnconfiguredLighting(SettingsOwner? owner, SettingsOwner? lastLit) =>
        owner is not null && lastLit is not null && !owner.Equals(lastLit);

    /// Owner-handoff bookkeeping, readable and settable as one pair.
    internal (SettingsOwner? LastRestored, SettingsOwner? LastLit) OwnerSweepState
    {
        get => (_lastRestoredOwner, _lastLitOwner);
        set => (_lastRestoredOwner, _lastLitOwner) = value;
    }

    internal void RestoreConnectedDevicesForNewOwner()
    {
        var owner = _services.GetService<ICurrentOwnerProvider>()?.GetCurrent();
        // Restoring runs once per owner; a repeat notice for the same owner, from CustomerId or
        // IsGuest, only updates bookkeeping.
        var firstForOwner = ShouldRestoreForOwner(owner, _lastRestoredOwner);
        var ownerChanged = !Nullable.Equals(owner, _lastRestoredOwner);
        // Read before the fields are updated, so it compares against the previous owner.
        var newUserWithGuestLights = ShouldResetUnconfiguredLighting(owner, _lastLitOwner);
        _lastRestoredOwner = owner;

        // Raised on any change, including to no owner, while restoring needs a non-null owner.
        if (ownerChanged)
            _services.GetRequiredService<DeviceDetailsViewModel>().OnOwnerChanged(owner);

        if (!firstForOwner)
            return;

        // Recorded as the owner whose settings were last applied, so the next different owner can
        // reset lighting it never set up.
        _lastLitOwner = owner;
        foreach (var card in Devices.OfType<DeviceCardViewModel>().Where(c => c.Connected).ToList())
            ReapplyOnConnect(card, resetWhenUnset: newUserWithGuestLights);
    }

    /// <summary>
    /// Bluetooth connection event: a Bluetooth device connected or disconnected.
    /// </summary>
    private async Task HandleBluetoothDeviceFoundAsync(BluetoothDeviceResponse deviceModel)
    {
        if (string.IsNullOrEmpty(deviceModel.ClientName)) return;
        if (deviceModel.CatalogEntry is not { } entry) return;

        var found = Devices.OfType<DeviceCardViewModel>()
            .FirstOrDefault(x => string.Equals(x.Name, CardName(entry, deviceModel.ClientName), StringComparison.OrdinalIgnoreCase));

        if (found != null)
        {
            var wasConnected = found.Connected;
            var wasBluetooth = found.HasBluetooth;
            var identity = CardIdentity(found);
            var settingsIdentity = SettingsIdentityOf(found);
            FillBluetoothCard(found, entry, deviceModel.IsConnected, deviceModel.DeviceId);

            if (CardIdentity(found) != identity || SettingsIdentityOf(found) != settingsIdentity)
                PersistDeviceCard(found);

            // A reading of 0 is treated as not known; only a positive level is shown.
            if (deviceModel.IsConnected && deviceModel.BatteryLevel > 0)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    found.BatteryLevel = deviceModel.BatteryLevel;
                    found.HasBattery = true;
                });
            }
            else if (ShouldInvalidateBatteryOnTransportSwitch(
                        wasBluetoothLive: wasBluetooth,
                        isBluetoothLiveNow: found.HasBluetooth,
                        incomingLevel: deviceModel.BatteryLevel))
            {
                // A level from the previous transport is not valid over Bluetooth.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    found.BatteryLevel = null;
                    found.HasBattery = false;
                });
            }

            // Drop the battery reading once the Bluetooth link is gone and no wired or
            // dongle leg remains to provide one.
            if (!deviceModel.IsConnected && !found.HasWire && !found.HasDongle)
            {
                found.HasBattery = false;
                found.BatteryLevel = null;
                found.IsCharging = false;
            }

            if (wasConnected && !found.Connected)
            {
                var disconnected = found;
                await Dispatcher.UIThread.InvokeAsync(() =>
                    AddNotification(LocalizationManager.GetString("Notification_DeviceDisconnected"), disconnected.DisplayName, DeviceDisconnectedIcon));
            }
            else if (!wasConnected && found.Connected)
            {
                var reconnected = found;
                await Dispatcher.UIThread.InvokeAsync(() =>
                    AddNotification(LocalizationManager.GetString("Notification_DeviceConnected"), reconnected.DisplayName, DeviceConnectedIcon));
                ReapplyOnConnect(found);
            }
        }
        else
        {
            // A disconnect for a device with no card creates nothing.
            if (!deviceModel.IsConnected) return;

            DeviceCardViewModel deviceCard = (DeviceCardViewModel)_services.GetRequiredService(ParseCardSize(entry.CardType));
            FillBluetoothCard(deviceCard, entry, deviceModel.IsConnected, deviceModel.DeviceId);
            // A first reading of 0 stays hidden until a real value arrives.
            if (deviceModel.BatteryLevel > 0)
            {
                deviceCard.BatteryLevel = deviceModel.BatteryLevel;
                deviceCard.HasBattery = true;
            }
            WireDelete(deviceCard);
            PersistDeviceCard(deviceCard);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var addDeviceCard = Devices.OfType<AddDeviceCardViewModel>().FirstOrDefault();
                var insertIndex = addDeviceCard != null ? Devices.IndexOf(addDeviceCard) : Devices.Count;
                Devices.Insert(insertIndex, deviceCard);
                AddNotification(LocalizationManager.GetString("Notification_NewDeviceConnected"), deviceCard.DisplayName, DeviceConnectedIcon);
            });
            ReapplyOnConnect(deviceCard);
        }

        await TrackAudioCardsAsync();
    }

    /// <summary>
    /// On a switch onto Bluetooth without a positive reading, the previously shown level
    /// belongs to the old transport and is cleared.
    /// </summary>
    internal static bool ShouldInvalidateBatteryOnTransportSwitch(bool wasBluetoothLive, bool isBluetoothLiveNow, int incomingLevel)
        => isBluetoothLiveNow && !wasBluetoothLive && incomingLevel <= 0;

    /// <summary>
    /// Whether the HID battery query should cover this card: a HID battery source exists,
    /// the card is not on Bluetooth, and the catalog says the transport has a battery.
    /// </summary>
    internal static bool ShouldPollHidBattery(DeviceCardViewModel card, bool hasHidBatterySource)
        => hasHidBatterySource && !card.HasBluetooth && card.SupportsBattery;

    /// <summary>
    /// Charging bolt on the battery badge: shown while a wire is plugged and the card is
    /// not on Bluetooth.
    /// </summary>
    internal static bool ShouldShowCharging(DeviceCardViewModel card, bool hasWired, bool bluetooth)
        => hasWired && !bluetooth;

    /// <summary>
    /// Transport flags of a connection fill. A wire displaces Bluetooth and the dongle;
    /// Bluetooth displaces the dongle.
    /// </summary>
    internal static (bool HasWire, bool HasBluetooth, bool HasDongle, bool BluetoothLinkUp) ResolveTransports(
        bool bluetoothLinkUp, bool hasBluetoothHid, bool hasWired, bool hasDongle)
    {
        // A Bluetooth HID leg in this cycle counts as a live link even if no Bluetooth connect
        // event came.
        var linkUp = bluetoothLinkUp || hasBluetoothHid;
        var bluetooth = linkUp && !hasWired;
        // With a wire present both other flags drop; for example wire, Bluetooth and dongle all
        // seen gives wire only, with linkUp still true.
        var dongle = hasDongle && !hasWired && !bluetooth;
        return (hasWired, bluetooth, dongle, linkUp);
    }

    /// <summary>
    /// Applies one pushed battery change to the card (dispatcher thread only). Skipped for
    /// Bluetooth cards and transports without a battery; an unknown reading clears the level.
    /// </summary>
    internal static void ApplyBatteryPush(DeviceCardViewModel card, bool known, int percent, bool isCharging)
    {
        // A pushed reading comes from HID, so a card now on Bluetooth, which reports its own
        // level, ignores it.
        if (card.HasBluetooth || !card.SupportsBattery)
            return;

        if (!known)
        {
            card.BatteryLevel = null;
            card.HasBattery = false;
            // An unknown reading still shows the charging bolt while a wire is plugged.
            card.IsCharging = card.HasWire;
            return;
        }

        card.BatteryLevel = percent;
        card.HasBattery = true;
        card.IsCharging = isCharging || card.HasWire;
    }

    /// <summary>
    /// The card a pushed reading addresses: exact vendor, product and device key; only a
    /// reading without a key falls back to vendor and product alone.
    /// </summary>
    internal static DeviceCardViewModel? MatchBatteryCard(
        IEnumerable<DeviceCardViewModel> cards, int vendorId, int productId, string? deviceKey)
    {
        var key = deviceKey ?? string.Empty;
        // Materialized once so both lookups run over the same snapshot instead of enumerating the
        // source twice.
        var cardList = cards as IReadOnlyCollection<DeviceCardViewModel>
            ?? cards.ToList();
        var exact = cardList.FirstOrDefault(c => c.BatteryVendorId == vendorId && c.BatteryProductId == productId
            && string.Equals(c.DeviceKey ?? string.Empty, key, StringComparison.OrdinalIgnoreCase));
        // A reading with a key returns only an exact match, even if null, so two units of the same
        // model with different keys never take each other's level.
        if (exact != null || key.Length > 0)
            return exact;
        return cardList.FirstOrDefault(c => c.BatteryVendorId == vendorId && c.BatteryProductId == productId);
    }

    private void OnBatteryChanged(object? sender, BatteryChange e)
    {
        // Marshal only; every card mutation stays on the dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var card = MatchBatteryCard(Devices.OfType<DeviceCardViewModel>(),
                    e.VendorId, e.ProductId, e.DeviceKey);
                if (card == null)
                    return;

                if (e.Known)
                    _batteryMissStreak.Remove((card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty));
                ApplyBatteryPush(card, e.Known, e.Percent, e.IsCharging);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to apply a pushed battery change");
            }
        });
    }

    /// <summary>
    /// True once enough consecutive no-reading polls mean the card should stop showing
    /// a battery value.
    /// </summary>
    internal static bool ShouldClearAfterMisses(int consecutiveMisses)
        => consecutiveMisses >= BatteryMissesBeforeClearing;

    private async Task PollBatteriesAsync()
    {
        var batteryCards = Devices.OfType<DeviceCardViewModel>()
            .Where(c => c.Connected && ShouldPollHidBattery(c, hasHidBatterySource: true))
            .ToArray();

        foreach (var card in batteryCards)
        {
            // Only devices with no battery on any transport are listed here; cards whose catalog
            // promises a battery are never added by RefreshBatteryAsync.
            if (_knownNoBattery.ContainsKey((card.BatteryVendorId, card.BatteryProductId))) continue;
            try
            {
                var (battery, isCharging) = await _usbHidDeviceService.GetBatteryLevelAsync(card.BatteryVendorId, card.BatteryProductId, card.DeviceKey);
                var identity = (card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty);

                // A negative value means no reading. One miss keeps the shown value; the second in
                // a row clears it, so a single dropped query does not blank the badge.
                if (battery < 0)
                {
                    _batteryMissStreak.TryGetValue(identity, out var misses);
                    misses++;
                    _batteryMissStreak[identity] = misses;
                    if (!ShouldClearAfterMisses(misses))
                        continue;

                    // No reading (asleep or out of range): clear the stale value and
                    // charging bolt.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        card.BatteryLevel = null;
                        card.HasBattery = false;
                        // The charging bolt stays only while a wire is plugged, since a wire
                        // charges whether or not a level is known.
                        card.IsCharging = card.HasWire;
                    });
                    continue;
                }

                // Any real reading resets the miss streak, so only consecutive misses count.
                _batteryMissStreak.Remove(identity);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    card.BatteryLevel = battery;
                    card.HasBattery = true;
                    card.IsCharging = isCharging || card.HasWire;
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Battery poll failed for VID={VID} PID={PID}", card.VendorId, card.ProductId);
            }
        }
    }

    private async Task RefreshBatteryAsync(DeviceCardViewModel card, int vendorId, int productId)
    {
        if (_knownNoBattery.ContainsKey((vendorId, productId))) return;

        // A negative percent means either no battery or a failed query, so retry a few
        // times before deciding.
        for (var attempt = 0; attempt < BatteryRetryCount; attempt++)
        {
            try
            {
                if (attempt > 0) await Task.Delay(BatteryRetryDelay);

                // Another path may have supplied a reading meanwhile.
                if (card.BatteryLevel is not null)
                    return;

                var (battery, isCharging) = await _usbHidDeviceService.GetBatteryLevelAsync(vendorId, productId, card.DeviceKey);
                if (battery >= 0)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        card.BatteryLevel = battery;
                        card.HasBattery = true;
                        card.IsCharging = isCharging || card.HasWire;
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Battery query attempt {Attempt} failed for VID={VID} PID={PID}",
                    attempt, vendorId, productId);
            }
        }

        // The catalog promises a battery on this transport: failed reads are unknown,
        // not absent, so the poll keeps trying.
        if (card.SupportsBattery)
        {
            _logger.LogDebug(
                "No battery reading yet for VID={VID} PID={PID} after {Attempts} attempts; " +
                "the catalog says this transport has one, so it will be retried by the poll",
                vendorId, productId, BatteryRetryCount);
            return;
        }

        // Keyed by vendor and product only, so every card of that pair skips further queries for
        // the rest of the process.
        _knownNoBattery.TryAdd((vendorId, productId), 0);
        _logger.LogInformation("Marking VID={VID} PID={PID} as no-battery after {Attempts} failed attempts",
            vendorId, productId, BatteryRetryCount);
    }

    /// <summary>
    /// Sets up a card's connection state from the backend's <paramref name="entry"/>. The
    /// catalog is the authority, so Name is overwritten with the canonical DeviceName.
    /// </summary>
    /// <param name="hasWired">Whether any Wired connection path was seen this cycle.</param>
    /// <param name="hasDongle">Whether any Dongle (2.4G) connection path was seen this cycle.</param>
    /// <param name="hasBluetoothHid">Whether a Bluetooth HID leg was seen this cycle.</param>
    private void FillConnectionCard(
        DeviceCardViewModel card,
        DeviceCatalogEntry entry,
        bool hasWired,
        bool hasDongle,
        bool hasBluetoothHid = false)
    {
        _logger.LogInformation(
            "[Catalog] {Name}: defaultDpi={Dpi} defaultRateHz={Rate} defaultDebounceMs={Debounce} defaultLiftOffMm={LiftOff} defaultRgbEffect='{Effect}' configUnsupported={NoConfig} audioSettings=[{Audio}] audioTarget='{AudioTarget}' batteryUnsupported={NoBattery} (0/''/false/empty = not sent by the DeviceHost — check it was rebuilt and restarted)",
            entry.Name, entry.DefaultDpi, entry.DefaultReportRateHz, entry.DefaultButtonDebounceMs, entry.DefaultLiftOffDistanceMm, entry.DefaultRgbEffect, entry.ConfigurationUnsupported, string.Join(',', entry.SupportedAudioSettings), entry.AudioVolumeTarget, entry.BatteryUnsupported);
        card.Name = string.IsNullOrEmpty(entry.DeviceName) ? entry.Name : entry.DeviceName;
        card.CatalogDisplayName = string.IsNullOrEmpty(entry.DisplayName) ? null : entry.DisplayName;
        card.DeviceTypeLabel = entry.DeviceType ?? string.Empty;
        card.ImagePath = string.IsNullOrEmpty(entry.ImagePath) ? null : entry.ImagePath;
        card.RgbImagePath = string.IsNullOrEmpty(entry.RgbImagePath) ? null : entry.RgbImagePath;
        DeviceDetailsViewModel.PrewarmDeviceOnlyBitmapAsync(card.RgbImagePath);
        RgbKeyboardArtCatalog.PrewarmAsync(card.Name);
        card.SupportsRgb = entry.SupportsRgb;
        card.SupportsButtonRemap = entry.SupportsButtonRemap;
        card.SupportsMacros = entry.SupportsMacros;
        card.SupportsActuation = entry.SupportsActuation;
        card.SupportsExtendedKeys = entry.SupportsExtendedKeys;
        card.SupportedMouseSettings = entry.SupportedMouseSettings.ToList();
        card.SupportedAudioSettings = entry.SupportedAudioSettings.ToList();
        card.AudioVolumeTarget = AudioVolumeTargetParser.Parse(entry.AudioVolumeTarget);
        card.SupportsBattery = !entry.BatteryUnsupported;
        card.DpiStages = entry.DpiStages.ToArray();
        card.DpiMin = entry.DpiMin;
        card.DpiMax = entry.DpiMax;
        card.DpiStep = entry.DpiStep;
        card.DpiSlotMin = entry.DpiSlotMin;
        card.DpiSlotMax = entry.DpiSlotMax;
        card.ImageScale                 = entry.ImageScale > 0 ? entry.ImageScale : 1.0;
        card.KeyOverlayArtDim           = entry.KeyOverlayArtDim;
        card.MacroMaxDelayMs   = entry.MacroMaxDelayMs;
        card.MacroMaxRepetitions = entry.MacroMaxRepetitions;
        card.Defaults = ToDeviceDefaults(entry);
        card.SupportsConfiguration = !entry.ConfigurationUnsupported;
        card.Hotspots = entry.Hotspots
            .Select(h => new DeviceHotspotInfo(h.Id, h.ButtonX, h.ButtonY, h.TargetX, h.TargetY, h.LabelSide, h.Disabled))
            .ToList();

        var (wired, bluetooth, dongle, linkUp) = ResolveTransports(
            card.BluetoothLinkUp, hasBluetoothHid, hasWired, hasDongle);
        card.BluetoothLinkUp = linkUp;
        card.HasBluetooth = bluetooth;
        card.HasWire = wired;
        card.HasDongle = dongle;
        // The card argument is not used; the bolt depends only on the wire and Bluetooth flags.
        card.IsCharging = ShouldShowCharging(card, hasWired, bluetooth);
        // Clears the old level whenever the card is not on Bluetooth; a HID query or push then
        // fills it for the new transport.
        if (!bluetooth)
        {
            // The level belongs to the active transport.
            card.BatteryLevel = null;
            card.HasBattery = false;
        }
    }

    /// <summary>
    /// Fills a card from a Bluetooth connection event.
    /// </summary>
    private void FillBluetoothCard(
        DeviceCardViewModel card,
        DeviceCatalogEntry entry,
        bool isConnected,
        string? bluetoothDeviceId = null)
    {
        card.Name = string.IsNullOrEmpty(entry.DeviceName) ? entry.Name : entry.DeviceName;
        card.CatalogDisplayName = string.IsNullOrEmpty(entry.DisplayName) ? null : entry.DisplayName;
        card.DeviceTypeLabel = entry.DeviceType ?? string.Empty;
        card.ImagePath = string.IsNullOrEmpty(entry.ImagePath) ? null : entry.ImagePath;
        card.RgbImagePath = string.IsNullOrEmpty(entry.RgbImagePath) ? null : entry.RgbImagePath;
        DeviceDetailsViewModel.PrewarmDeviceOnlyBitmapAsync(card.RgbImagePath);
        RgbKeyboardArtCatalog.PrewarmAsync(card.Name);
        card.ImageScale                 = entry.ImageScale > 0 ? entry.ImageScale : 1.0;
        card.SupportsRgb = entry.SupportsRgb;
        card.SupportsButtonRemap = entry.SupportsButtonRemap;
        card.SupportsMacros = entry.SupportsMacros;
        card.SupportsActuation = entry.SupportsActuation;
        card.SupportsExtendedKeys = entry.SupportsExtendedKeys;
        card.SupportedMouseSettings = entry.SupportedMouseSettings.ToList();
        card.SupportedAudioSettings = entry.SupportedAudioSettings.ToList();
        card.AudioVolumeTarget = AudioVolumeTargetParser.Parse(entry.AudioVolumeTarget);
        card.SupportsBattery = !entry.BatteryUnsupported;
        card.KeyOverlayArtDim           = entry.KeyOverlayArtDim;
        // Audio-capable cards route audio to the connected Bluetooth device; empty when
        // it is not connected or its id is unknown.
        if (card.SupportedAudioSettings.Count > 0)
            card.AudioContainerId = isConnected && !string.IsNullOrEmpty(bluetoothDeviceId)
                ? bluetoothDeviceId
                : string.Empty;
        card.MacroMaxDelayMs   = entry.MacroMaxDelayMs;
        card.MacroMaxRepetitions = entry.MacroMaxRepetitions;
        card.Defaults = ToDeviceDefaults(entry);
        card.BluetoothLinkUp = isConnected;
        // A wire keeps precedence: a Bluetooth connect on a wired card records the link but does
        // not take the card onto Bluetooth.
        var btAdded = isConnected && !card.HasWire;
        if (btAdded)
        {
            card.SupportsConfiguration = !entry.ConfigurationUnsupported;
            ApplyBluetoothIdentity(card, entry);
            HealSettingsVendor(entry);
        }
        card.HasBluetooth = btAdded;
        if (btAdded)
        {
            // Bluetooth replaces the dongle leg.
            card.HasDongle = false;
        }
        else
        {
            // When Bluetooth drops or a wire is present, the wire and dongle flags are rebuilt
            // from the host's current HID devices instead of staying as they were.
            RestoreHidTransports(card);
        }
    }

    /// <summary>
    /// Re-derives the wire and dongle flags from the host's current HID devices for a card
    /// that is not on Bluetooth. Matched by name only.
    /// </summary>
    private void RestoreHidTransports(DeviceCardViewModel card)
    {
        if (_usbHidDeviceService is null || string.IsNullOrEmpty(card.Name))
            return;

        var hidDevices = _usbHidDeviceService.GetDevices();
        // An empty device list leaves the flags unchanged rather than clearing both.
        if (hidDevices.Count == 0)
            return;

        var (wire, dongle) = DeriveHidTransports(
            hidDevices.Select(d => (CardName(d.CatalogEntry, d.ClientName), d.CatalogEntry?.ConnectionType)), card.Name);

        card.HasWire = wire;
        card.HasDongle = dongle;
    }

    /// <summary>
    /// Transport legs the card still has on HID, matched by name. A wire wins over a dongle.
    /// </summary>
    internal static (bool HasWire, bool HasDongle) DeriveHidTransports(
        IEnumerable<(string ClientName, string? ConnectionType)> devices, string? cardName)
    {
        if (string.IsNullOrEmpty(cardName))
            return (false, false);

        var wire = false;
        var dongleSeen = false;
        foreach (var (clientName, connectionType) in devices)
        {
            if (!string.Equals(clientName, cardName, StringComparison.OrdinalIgnoreCase))
                continue;

            switch (ParseConnectionType(connectionType))
            {
                case DeviceConnectionType.Wired:
                    wire = true;
                    break;
                case DeviceConnectionType.Dongle2_4G:
                    dongleSeen = true;
                    break;
            }
        }
        // A dongle is reported only when no wire of that name is seen, the same rule
        // ResolveTransports uses.
        return (wire, dongleSeen && !wire);
    }

    /// <summary>
    /// Sets the card's identity from a Bluetooth catalog entry, unless a wired or dongle
    /// leg already owns the card or the entry carries no vendor/product.
    /// </summary>
    internal static void ApplyBluetoothIdentity(
        DeviceCardViewModel card,
        DeviceCatalogEntry entry)
    {
        if (entry.VendorId <= 0 || entry.ProductId <= 0) return;
        // A wired or dongle leg owns the routing identity, so a Bluetooth entry does not change
        // the vendor or product.
        if (card.HasWire || card.HasDongle) return;

        card.VendorId  = entry.VendorId;
        card.ProductId = entry.ProductId;

        card.MergeTransports = entry.MergeTransports;
        card.SettingsVendorId = entry.MergeTransports && entry.SettingsVendorId > 0
            ? entry.SettingsVendorId
            : entry.VendorId;
        card.SettingsProductId = entry.MergeTransports ? entry.SettingsProductId : entry.ProductId;

        if (entry.MergeTransports)
            card.SettingsDeviceKey = string.Empty;
    }

    /// <summary>
    /// Backend catalog → card defaults. Values not sent (zero or empty) become null.
    /// </summary>
    private static DeviceDefaults ToDeviceDefaults(DeviceCatalogEntry entry)
    {
        var rgbEffect      = string.IsNullOrEmpty(entry.DefaultRgbEffect) ? null : entry.DefaultRgbEffect;
        string? rgbColorHex = string.IsNullOrEmpty(entry.DefaultRgbColorHex) ? null : entry.DefaultRgbColorHex;

        return new DeviceDefaults(
            Dpi:            entry.DefaultDpi              is > 0 ? entry.DefaultDpi : null,
            ReportRateHz:   entry.DefaultReportRateHz     is > 0 ? entry.DefaultReportRateHz : null,
            ButtonDebounceMs: entry.DefaultButtonDebounceMs is > 0 ? entry.DefaultButtonDebounceMs : null,
            LiftOffDistanceMm: entry.DefaultLiftOffDistanceMm is > 0 ? entry.DefaultLiftOffDistanceMm : null,
            // No effect sent → no RGB default at all.
            RgbEnabled:     rgbEffect != null ? entry.DefaultRgbEnabled : null,
            RgbEffect:      rgbEffect,
            RgbColorHex:    rgbColorHex,
            RgbBrightness:  entry.DefaultRgbBrightness is > 0 ? entry.DefaultRgbBrightness : null,
            RgbSpeed:       entry.DefaultRgbSpeed      is > 0 ? entry.DefaultRgbSpeed      : null);
    }

    /// <summary>
    /// Where the record's settings live; a row without a recorded settings vendor or
    /// product falls back to its routing pair.
    /// </summary>
    internal static (int VendorId, int ProductId, string DeviceKey) SettingsIdentityFor(DeviceRecord record) =>
        ((record.SettingsVendorId > 0 ? record.SettingsVendorId : record.VendorId,
          record.SettingsProductId > 0 ? record.SettingsProductId : record.ProductId,
          record.SettingsDeviceKey ?? string.Empty));

    /// <summary>
    /// Maps a stored record's CardType back to its view model.
    /// </summary>
    private ViewModelBase RecordToViewModel(DeviceRecord record)
    {
        DeviceCardViewModel card;
        if (record.CardType == "double")
        {
            var doubleCard = _services.GetRequiredService<DoubleCardViewModel>();
            doubleCard.ConnectionIcon = record.ConnectionIcon;
            card = doubleCard;
        }
        else
        {
            card = _services.GetRequiredService<SingleCardViewModel>();
        }
        card.ImageScale = record.ImageScale > 0 ? record.ImageScale : 1.0;
        card.StorageId = record.Id;
        // Identity is set before the low-battery band is seeded, since the band is keyed by it.
        var settingsIdentity = SettingsIdentityFor(record);
        card.VendorId = record.VendorId;
        card.ProductId = record.ProductId;
        card.DeviceKey = record.DeviceKey;
        card.MergeTransports = record.MergeTransports;
        card.SettingsVendorId = settingsIdentity.VendorId;
        card.SettingsProductId = settingsIdentity.ProductId;
        card.SettingsDeviceKey = settingsIdentity.DeviceKey;
        card.Name = record.Name;
        card.DeviceTypeLabel = record.DeviceTypeLabel;
        card.ImagePath = record.ImagePath;
        card.BatteryLevel = record.BatteryLevel;
        // Runs after the settings identity fields are set, because LowBatteryIdentity keys the
        // latch by them.
        SeedLowBatteryBand(card, record.LowBatteryAnnouncedBand);

        RgbKeyboardArtCatalog.PrewarmAsync(card.Name);
        WireDelete(card);
        return card;
    }

    // ── Add device (post-login flow) ───────────────────────────────────

    private void OnDeviceAdded(DeviceRecord record)
    {
        // Persist the card so it survives an app restart.
        if (_session.CurrentSession is { } session)
        {
            // The storage id is written to the record before creating the view model, which copies
            // it into the card.
            record.Id = session.UpsertDevice(record);
            FlushSession();
        }
        else if (CurrentOwner is { Kind: "user" } owner)
        {
            // Non-user sessions do not persist user-owned device cards.
            record.Id = _localStorage.AddDevice(owner.Kind, owner.Id, record, schedule: true);
        }

        ViewModelBase vm = RecordToViewModel(record);

        // Remove add-device, insert device, re-add add-device at end
        var addCard = Devices.OfType<AddDeviceCardViewModel>().FirstOrDefault();
        // Removing and re-adding keeps the add-device card last.
        if (addCard != null) Devices.Remove(addCard);

        Devices.Add(vm);

        if (addCard != null) Devices.Add(addCard);

        // Notification
        AddNotification(LocalizationManager.GetString("Notification_NewDeviceConnected"), record.Name, DeviceConnectedIcon);
    }

    /// <summary>
    /// Persists cards not yet stored into the current session.
    /// </summary>
    private void RegisterExistingCardsInSession()
    {
        if (_session.CurrentSession is not { } session) return;

        var unpersisted = Devices.OfType<DeviceCardViewModel>()
            .Where(c => c.StorageId == 0)
            .ToList();

        foreach (var card in unpersisted)
            PersistDeviceCard(card);
    }

    private void PersistDeviceCard(DeviceCardViewModel card)
    {
        var record = new DeviceRecord
        {
            Id = card.StorageId,
            Name = card.Name,
            DeviceTypeLabel = card.DeviceTypeLabel,
            ImagePath = card.ImagePath,
            ImageScale = card.ImageScale,
            BatteryLevel = card.BatteryLevel,
            VendorId = card.VendorId,
            ProductId = card.ProductId,
            DeviceKey = card.DeviceKey ?? string.Empty,
            MergeTransports = card.MergeTransports,
            SettingsVendorId = card.SettingsVendorId,
            SettingsProductId = card.SettingsProductId,
            SettingsDeviceKey = card.SettingsDeviceKey ?? string.Empty,
            LowBatteryAnnouncedBand = card.LowBatteryAnnouncedBand,
            ConnectionIcon = (card as DoubleCardViewModel)?.ConnectionIcon,
            CardType = card is DoubleCardViewModel ? "double" : "single"
        };

        if (_session.CurrentSession is { } session)
        {
            card.StorageId = session.UpsertDevice(record);
            // Each session change is followed by a full snapshot write, so storage matches the
            // session.
            FlushSession();
        }
        else if (CurrentOwner is { Kind: "user" } owner)
        {
            // Non-user sessions do not persist user-owned device cards.
            card.StorageId = _localStorage.AddDevice(owner.Kind, owner.Id, record, schedule: true);
        }
    }

    private void FlushSession()
    {
        if (_session.CurrentSession is not { } session) return;
        var devices = session.SnapshotDevices();
        // The snapshot is taken now, so later session changes do not alter what this write saves.
        EnqueueStorageWrite(() => _localStorage.Flush(devices));
    }

    // ── Delete flow ─────────────────────────────────────────────────────

    private void WireDelete(DeviceCardViewModel vm)
    {
        vm.DeleteRequested += () => PendingDeleteCard = vm;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is { } propName && Array.IndexOf(LowBatteryTriggerProperties, propName) >= 0)
                CheckLowBatteryOnUIThread(vm);
        };

        // Initial check in case the device is already at low battery.
        CheckLowBatteryOnUIThread(vm);
    }

    /// <summary>
    /// Runs the low-battery check on the UI thread, posting there when called from
    /// another thread.
    /// </summary>
    private void CheckLowBatteryOnUIThread(DeviceCardViewModel vm)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            CheckLowBattery(vm);
            return;
        }
        Dispatcher.UIThread.Post(() => CheckLowBattery(vm));
    }

    /// <summary>Low-battery band: at or below this level.</summary>
    internal const int LowBatteryBand = 20;

    /// <summary>Critical battery band: at or below this level.</summary>
    internal const int CriticalBatteryBand = 10;

    /// <summary>Level at which an announced band is cleared and the warning re-arms.</summary>
    internal const int LowBatteryRearmLevel = 25;

    /// <summary>
    /// The low-battery decision. At or above <see cref="LowBatteryRearmLevel"/> a live,
    /// non-charging reading disarms. A connected, non-charging live reading at or below
    /// <see cref="LowBatteryBand"/> enters the low band, or the critical band at or below
    /// <see cref="CriticalBatteryBand"/> — announced only when no band, or a shallower
    /// one, was announced before.
    /// </summary>
    internal static (bool Disarm, int? EnterBand) LowBatteryDecision(
        int? level, bool connected, bool isCharging, bool hasLiveReading, int announcedBand)
    {
        if (level is not { } pct) return (false, null);

        // Between 21 and 24 neither branch applies, which gives the warning hysteresis: a reading
        // that wavers around 20 does not announce again and again.
        if (pct >= LowBatteryRearmLevel)
            return (hasLiveReading && !isCharging, null);

        var inBand = pct <= LowBatteryBand;
        // Disconnected, charging or not-live readings never announce, even when the level is low.
        if (!inBand || !connected || isCharging || !hasLiveReading)
            return (false, null);

        var attributed = pct <= CriticalBatteryBand ? CriticalBatteryBand : LowBatteryBand;
        // A band is announced only going deeper: with 20 already announced, a reading of 8
        // announces 10, but a later 15 announces nothing until the level climbs back to 25 or more
        // and disarms.
        var crossed = announcedBand == 0 || announcedBand > attributed;
        return (false, crossed ? attributed : null);
    }

    /// <summary>Key of the announced low-battery band: the card's settings identity.</summary>
    private static (int VendorId, int ProductId, string DeviceKey) LowBatteryIdentity(DeviceCardViewModel vm) =>
        (vm.SettingsVendorId, vm.SettingsProductId, vm.SettingsDeviceKey);

    /// <summary>
    /// Restores a stored announced band into the card and the in-memory latch, keeping
    /// the deeper (lower) band where one is already set.
    /// </summary>
    private void SeedLowBatteryBand(DeviceCardViewModel vm, int storedBand)
    {
        if (storedBand <= 0)
            return;

        // Keeps the deeper band; for example stored 10 over an in-memory 20 gives 10, but stored
        // 20 does not undo a latched 10.
        if (vm.LowBatteryAnnouncedBand == 0 || storedBand < vm.LowBatteryAnnouncedBand)
            vm.LowBatteryAnnouncedBand = storedBand;

        var bandKey = LowBatteryIdentity(vm);
        if (!_lowBatteryAnnouncedBand.TryGetValue(bandKey, out var current) || storedBand < current)
            _lowBatteryAnnouncedBand[bandKey] = storedBand;
    }

    private void CheckLowBattery(DeviceCardViewModel vm)
    {
        var bandKey = LowBatteryIdentity(vm);
        _lowBatteryAnnouncedBand.TryGetValue(bandKey, out var announcedBand);
        var (disarm, enterBand) =
            LowBatteryDecision(vm.BatteryLevel, vm.Connected, vm.IsCharging, vm.HasBattery, announcedBand);

        if (disarm)
        {
            // Clear the latch and the stored band so the next discharge announces again.
            if (_lowBatteryAnnouncedBand.Remove(bandKey))
            {
                vm.LowBatteryAnnouncedBand = 0;
                PersistLowBatteryBand(vm);
            }
            return;
        }
        if (enterBand is not { } band)
            return;

        _lowBatteryAnnouncedBand[bandKey] = band;
        vm.LowBatteryAnnouncedBand = band;
        PersistLowBatteryBand(vm);

        // Safe to unwrap: LowBatteryDecision returns a band only for a non-null level.
        var pct = vm.BatteryLevel!.Value;
        Dispatcher.UIThread.Post(() =>
        {
            AddNotification(LocalizationManager.GetString("Notification_LowBattery"), $"{vm.DisplayName} ({pct}%)", LowBatteryIcon);
        });
        _systemNotifications.Show(LocalizationManager.GetString("Notification_LowBattery"), $"{vm.DisplayName} ({pct}%)");
    }

    /// <summary>
    /// Writes the card's announced low-battery band to its stored row.
    /// </summary>
    private void PersistLowBatteryBand(DeviceCardViewModel vm)
    {
        // A card never stored has no row to update.
        if (vm.StorageId <= 0)
            return;

        if (_session.CurrentSession is { } session)
        {
            session.SetDeviceLowBatteryBand(vm.StorageId, vm.LowBatteryAnnouncedBand);
            FlushSession();
        }
        else if (CurrentOwner is { Kind: "user" } owner)
        {
            var id = vm.StorageId;
            var bandToStore = vm.LowBatteryAnnouncedBand;
            EnqueueStorageWrite(() =>
                _localStorage.SetDeviceLowBatteryAnnouncedBand(owner.Kind, owner.Id, id, bandToStore));
        }
    }

    private void ExecuteConfirmDelete()
    {
        if (_pendingDeleteCard == null) return;
        var card = _pendingDeleteCard;
        PendingDeleteCard = null;

        Devices.Remove(card);

        // Drop the in-memory battery state so a later reconnect can warn again.
        _lowBatteryAnnouncedBand.Remove(LowBatteryIdentity(card));
        // Uses the same key shape as the poll, with a null device key as empty.
        _batteryMissStreak.Remove((card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty));

        if (card.StorageId > 0)
        {
            if (_session.CurrentSession is { } session)
            {
                session.RemoveDevice(card.StorageId);
                FlushSession();
            }
            else if (CurrentOwner is { Kind: "user" } owner)
            {
                var kind = owner.Kind;
                var ownerId = owner.Id;
                var storageId = card.StorageId;
                EnqueueStorageWrite(() => _localStorage.DeleteDevice(kind, ownerId, storageId));
            }
        }
    }

    /// <summary>
    /// HID error notification — logged only.
    /// </summary>
    private void UsbHidDeviceService_NotifyError(object? sender, string errorMessage)
    {
        _logger.LogWarning("UsbHidDeviceService notified error: {Message}", errorMessage);
    }

    /// <summary>
    /// The device host stopped answering: every connected card goes inactive.
    /// </summary>
    private void OnHostAvailabilityChanged(object? sender, bool available)
    {
        if (available) return;

        _logger.LogWarning("DeviceHost stopped answering — marking every connected card inactive");
        // Not awaited; cards go inactive on the UI thread after this returns.
        Dispatcher.UIThread.InvokeAsync(() => DeactivateCards(Devices.OfType<DeviceCardViewModel>()));
    }

    internal static void DeactivateCards(IEnumerable<DeviceCardViewModel> cards)
    {
        foreach (var card in cards.Where(c => c.Connected).ToList())
            card.MakeInactive();
    }

    private static Type ParseCardSize(string cardType)
    {
        return string.Equals(cardType, "double", StringComparison.OrdinalIgnoreCase)
            ? typeof(DoubleCardViewModel)
            : typeof(SingleCardViewModel);
    }

    /// <summary>
    /// Unknown or missing connection types count as wired.
    /// </summary>
    private static DeviceConnectionType ParseConnectionType(string? value) => value switch
    {
        "Dongle2_4G" => DeviceConnectionType.Dongle2_4G,
        "Bluetooth" => DeviceConnectionType.Bluetooth,
        _ => DeviceConnectionType.Wired
    };

    private void LoadNotificationsForOwner()
    {
        var owner = CurrentOwner;

        // Items added before any owner was known are flushed into the first owner,
        // oldest first.
        List<NotificationItemViewModel>? pendingFlush = owner != null && !_ownerEverResolved
            ? Notifications.Where(n => n.StorageId == 0).Reverse().ToList()
            : null;
        // From here on, items without a storage id are not carried into the next owner; this runs
        // only once, the first time an owner is seen.
        if (owner != null) _ownerEverResolved = true;

        // Unsubscribe each one before clearing — same leak pattern as DeleteAllNotificationsCommand.
        foreach (var n in Notifications)
            n.PropertyChanged -= OnNotificationItemPropertyChanged;
        Notifications.Clear();
        NotificationGroups.Clear();
        RaiseNotificationCountsChanged();

        // Taken after the list is cleared and before any await, so every queued load compares
        // against the generation current when it started.
        var generation = ++_notificationsLoadGeneration;

        if (owner is not { } current)
        {
            NotificationsLoaded = Task.CompletedTask;
            return;
        }

        NotificationsLoaded = LoadNotificationsCoreAsync(current.Kind, current.Id, generation, pendingFlush);
    }

    /// <summary>
    /// Writes notifications created before the owner was known into that owner, in order.
    /// </summary>
    private async Task FlushPreOwnerNotificationsAsync(
        IReadOnlyList<NotificationItemViewModel> pending, string ownerKind, string ownerId)
    {
        foreach (var item in pending)
        {
            await PersistNotificationAsync(item, ownerKind, ownerId, new NotificationRecord
            {
                Title = item.Title,
                Subtitle = item.Subtitle,
                IconData = item.IconData,
                IconUri = item.IconUri,
                IconWidth = item.IconWidth,
                IconHeight = item.IconHeight,
                CreatedAt = item.Timestamp,
                Type = item.Type,
            });
        }
    }

    private async Task LoadNotificationsCoreAsync(
        string ownerKind, string ownerId, int generation,
        IReadOnlyList<NotificationItemViewModel>? pendingFlush)
    {
        if (pendingFlush is { Count: > 0 })
            await FlushPreOwnerNotificationsAsync(pendingFlush, ownerKind, ownerId);

        var records = await _localStorage.RunOnStorageAsync(() =>
            _localStorage.GetNotifications(ownerKind, ownerId));

        // A newer load was queued behind this one, so this result is superseded.
        if (records == null) return;
        // Each call to LoadNotificationsForOwner bumps the generation, so a load that finishes
        // after a newer one was started drops its result instead of mixing two owners' lists.
        if (generation != _notificationsLoadGeneration) return;

        // Storage returns newest-first; insert in reverse so the newest ends up on top.
        for (int i = records.Count - 1; i >= 0; i--)
        {
            var record = records[i];
            var item = new NotificationItemViewModel
            {
                StorageId = record.Id,
                Title = record.Title,
                Subtitle = record.Subtitle,
                Timestamp = record.CreatedAt,
                Time = record.CreatedAt.ToString("HH:mm"),
                IconData = record.IconData,
                IconUri = record.IconUri,
                IconWidth = record.IconWidth,
                IconHeight = record.IconHeight,
                IsRead = record.IsRead,
                Type = record.Type,
            };
            InsertNotification(item);
        }
        RaiseNotificationCountsChanged();
    }

    /// <summary>Date header for a notification group: today, yesterday, or the short date.</summary>
    private static string GroupHeaderFor(DateTime date)
    {
        return NotificationGroupViewModel.GetHeaderKind(date, DateTime.Today) switch
        {
            NotificationDateHeader.Today => LocalizationManager.GetString("Notifications_Today"),
            NotificationDateHeader.Yesterday => LocalizationManager.GetString("Notifications_Yesterday"),
            _ => date.ToString("d", CultureInfo.CurrentUICulture),
        };
    }

    /// <summary>
    /// Inserts into the in-memory list and wires the read and delete write-backs.
    /// </summary>
    private void InsertNotification(NotificationItemViewModel notification)
    {
        notification.PropertyChanged += OnNotificationItemPropertyChanged;
        notification.DeleteRequested += n =>
        {
            n.PropertyChanged -= OnNotificationItemPropertyChanged;
            n.IsDeleted = true;
            Notifications.Remove(n);
            NotificationGroupViewModel.Remove(NotificationGroups, n);
            // Only stored items have a row to delete; an unstored one is handled by
            // PersistNotificationAsync through IsDeleted.
            if (n.StorageId > 0)
            {
                var id = n.StorageId;
                EnqueueStorageWrite(() => _localStorage.DeleteNotification(id, schedule: true));
            }
            RaiseNotificationCountsChanged();
        };

        // Inserted at index 0 so the list stays newest-first.
        Notifications.Insert(0, notification);
        NotificationGroupViewModel.Insert(NotificationGroups, notification, GroupHeaderFor);
    }

    private void RaiseNotificationCountsChanged()
    {
        OnPropertyChanged(nameof(HasNoNotifications));
        OnPropertyChanged(nameof(UnreadNotificationsCount));
        OnPropertyChanged(nameof(HasUnreadNotifications));
    }

    private readonly record struct NotificationIcon(string Data, string Uri, double Width, double Height, string Type)
    {
        public static NotificationIcon ForType(string type)
        {
            var visual = NotificationTypes.VisualFor(type);
            return new NotificationIcon(visual.IconData, visual.IconUri, visual.IconWidth, visual.IconHeight, type);
        }
    }

    internal readonly record struct CardKey(string Name, int VendorId, int ProductId, string DeviceKey, bool MergeTransports)
    {
        internal static CardKey From(DeviceCardViewModel card) =>
            new CardKey(card.Name ?? string.Empty, card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty, card.MergeTransports);
    }

    // ── Two-way bindings ────────────────────────────────────────────────

    /// <summary>
    /// True while the current session is a guest session.
    /// </summary>
    public bool IsGuest => _session.IsGuest;

    public bool IsNotificationsOpen
    {
        get => _isNotificationsOpen;
        private set
        {
            // Headers are relabelled only when the panel opens, not when it closes.
            if (SetProperty(ref _isNotificationsOpen, value) && value)
                RefreshNotificationGroupHeaders();
        }
    }

    /// <summary>Group headers are relative ("today"/"yesterday"), so they are relabelled
    /// whenever the panel opens or the language changes.</summary>
    private void RefreshNotificationGroupHeaders() =>
        NotificationGroupViewModel.RelabelAll(NotificationGroups, GroupHeaderFor);

    public bool IsLogoutConfirmOpen
    {
        get => _isLogoutConfirmOpen;
        private set => SetProperty(ref _isLogoutConfirmOpen, value);
    }

    public bool IsContactUsOpen
    {
        get => _isContactUsOpen;
        private set => SetProperty(ref _isContactUsOpen, value);
    }

    public void OpenContactUs()
    {
        // A draft address is kept; the profile email fills only an empty field.
        ContactUsEmail = ContactUsEmailOnOpen(_contactUsEmail, _user.Email);
        ContactUsTopic = string.Empty;
        ContactUsMessage = string.Empty;
        ContactUsError = null;
        IsContactUsOpen = true;
    }

    public string ContactUsEmail
    {
        get => _contactUsEmail;
        set { if (SetProperty(ref _contactUsEmail, value)) OnContactUsFieldChanged(); }
    }

    public string ContactUsTopic
    {
        get => _contactUsTopic;
        set { if (SetProperty(ref _contactUsTopic, value)) OnContactUsFieldChanged(); }
    }

    public string ContactUsMessage
    {
        get => _contactUsMessage;
        set { if (SetProperty(ref _contactUsMessage, value)) OnContactUsFieldChanged(); }
    }

    /// Any field change clears a shown error and refreshes the derived form state.
    private void OnContactUsFieldChanged()
    {
        ContactUsError = null;
        OnPropertyChanged(nameof(ContactUsTopicCounter));
        OnPropertyChanged(nameof(ContactUsMessageCounter));
        OnPropertyChanged(nameof(ContactUsEmailFilled));
        OnPropertyChanged(nameof(ContactUsTopicFilled));
        OnPropertyChanged(nameof(ContactUsMessageFilled));
        OnPropertyChanged(nameof(CanSendContactUs));
    }

    public string ContactUsTopicCounter => $"{_contactUsTopic.Length}/{ContactUsTopicMax}";
    public string ContactUsMessageCounter => $"{_contactUsMessage.Length}/{ContactUsMessageMax}";

    public bool ContactUsEmailFilled => !string.IsNullOrEmpty(_contactUsEmail);
    public bool ContactUsTopicFilled => !string.IsNullOrEmpty(_contactUsTopic);
    public bool ContactUsMessageFilled => !string.IsNullOrEmpty(_contactUsMessage);

    /// <summary>
    /// The API error translated for display, or null. Cleared whenever any form field
    /// changes.
    /// </summary>
    public string? ContactUsError
    {
        get => _contactUsError;
        private set
        {
            if (SetProperty(ref _contactUsError, value))
                OnPropertyChanged(nameof(HasContactUsError));
        }
    }

    public bool HasContactUsError => !string.IsNullOrEmpty(_contactUsError);

    public bool IsContactUsSending => _contactUsSending;

    private int ContactUsSpinnerFrame
    {
        set
        {
            if (_contactUsSpinnerFrame == value) return;
            _contactUsSpinnerFrame = value;
            OnPropertyChanged(nameof(ContactUsSpinnerFrame0));
            OnPropertyChanged(nameof(ContactUsSpinnerFrame1));
            OnPropertyChanged(nameof(ContactUsSpinnerFrame2));
            OnPropertyChanged(nameof(ContactUsSpinnerFrame3));
        }
    }

    public bool ContactUsSpinnerFrame0 => _contactUsSpinnerFrame == 0;
    public bool ContactUsSpinnerFrame1 => _contactUsSpinnerFrame == 1;
    public bool ContactUsSpinnerFrame2 => _contactUsSpinnerFrame == 2;
    public bool ContactUsSpinnerFrame3 => _contactUsSpinnerFrame == 3;
    public bool CanSendContactUs => !_contactUsSending && ContactUsFormValid(_contactUsEmail, _contactUsTopic, _contactUsMessage);

    /// <summary>
    /// Client-side form validation; gates the send button.
    /// </summary>
    internal static bool ContactUsFormValid(string email, string topic, string message) =>
        ContactUsEmailRegex.IsMatch(email)
        && topic.Trim().Length >= ContactUsTopicMin && topic.Length <= ContactUsTopicMax
        && message.Trim().Length >= ContactUsMessageMin && message.Length <= ContactUsMessageMax;

    private static readonly Regex ContactUsEmailRegex = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);

    /// <summary>
    /// Opening the form fills in the profile email only when nothing has been typed yet
    /// and the profile has one.
    /// </summary>
    internal static string ContactUsEmailOnOpen(string currentDraft, string profileEmail) =>
        string.IsNullOrEmpty(currentDraft) && !string.IsNullOrEmpty(profileEmail)
            ? profileEmail
            : currentDraft;

    /// <summary>
    /// Whether the form may be closed: not while a submission is in flight.
    /// </summary>
    internal static bool ContactUsCanCancel(bool sending) => !sending;

    /// <summary>
    /// How a completed submission ends.
    /// </summary>
    internal enum ContactUsOutcome
    {
        Delivered,
        Failed,
    }

    internal static ContactUsOutcome DecideContactUsOutcome(ApiResponse response) =>
        response.Success ? ContactUsOutcome.Delivered : ContactUsOutcome.Failed;

    /// <summary>
    /// Runs the send under a linked timeout. When only the timeout fires, returns a
    /// network-shaped failure instead of throwing.
    /// </summary>
    internal static async Task<ApiResponse> SendWithTimeoutAsync(
        Func<CancellationToken, Task<ApiResponse>> send,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Linked to the caller's token, so either the caller or the timeout can cancel the send.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await send(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timeout fired — the caller did not go away.
            return new ApiResponse { Success = false, ErrorCode = "CLIENT_TIMEOUT", IsNetworkError = true };
        }
    }

    private async Task SendContactUsAsync(CancellationToken ct)
    {
        if (_contactUsSending || !ContactUsFormValid(_contactUsEmail, _contactUsTopic, _contactUsMessage))
            return;

        _contactUsSending = true;
        OnPropertyChanged(nameof(IsContactUsSending));
        OnPropertyChanged(nameof(CanSendContactUs));

        try
        {
            var topic = _contactUsTopic.Trim();
            var message = _contactUsMessage.Trim();
            var authApi = _services.GetRequiredService<IAuthApiService>();
            // Inputs are captured before the first await so edits during the send do not change
            // what is sent.
            var pinnedEmail = _contactUsEmail;
            var sessionToken = string.IsNullOrEmpty(_user.SessionToken) ? null : _user.SessionToken;
            var sendTask = SendWithTimeoutAsync(
                token => authApi.ContactUsAsync(
                    pinnedEmail, topic, message, sessionToken, token),
                ContactUsSendTimeout, ct);

            // Animate the spinner until the send completes, for at least one full cycle.
            var frame = 0;
            // Runs at least four frames of 250 ms, so a send finishing at once still shows one
            // full spin.
            do
            {
                ContactUsSpinnerFrame = frame % ContactUsSpinnerMinFrames;
                // The spinner may run up to one frame after the send completes before the result
                // is handled.
                await Task.Delay(ContactUsSpinnerFrameMs);
                frame++;
            }
            while (!sendTask.IsCompleted || frame < ContactUsSpinnerMinFrames);

            var response = await sendTask;

            if (DecideContactUsOutcome(response) == ContactUsOutcome.Failed)
            {
                // A failure keeps the form open with the typed text so the user can retry.
                ContactUsError = LocalizationManager.GetString(ContactUsErrors.ResolveKey(response));
                return;
            }

            IsContactUsOpen = false;
            ContactUsTopic = string.Empty;
            ContactUsMessage = string.Empty;
            ContactUsError = null;

            _services.GetService<NotificationService>()?.Show(
                LocalizationManager.GetString("ContactUs_DeliveredToast"));
            AddNotification(
                LocalizationManager.GetString("ContactUs_DeliveredTitle"),
                topic,
                ContactUsSentIcon);
        }
        finally
        {
            // Reset in finally, so a throw from the send does not leave the send button disabled.
            _contactUsSending = false;
            ContactUsSpinnerFrame = 0;
            OnPropertyChanged(nameof(IsContactUsSending));
            OnPropertyChanged(nameof(CanSendContactUs));
        }
    }

    public Bitmap? AvatarImage
    {
        get => _avatarImage;
        set
        {
            if (SetProperty(ref _avatarImage, value))
                OnPropertyChanged(nameof(HasAvatar));
        }
    }

    public bool HasAvatar => AvatarImage != null;

    /// <summary>The signed-in user's nickname, shown in the profile menu.</summary>
    public string UserName => _user.DisplayName;

    // ── Greeting ────────────────────────────────────────────────────────

    public string GreetingText
    {
        get
        {
            // Personal greeting when a display name is known, a plain one otherwise.
            if (!string.IsNullOrEmpty(_user.DisplayName))
                return string.Format(LocalizationManager.GetString("HomeView_Greeting_Format"), _user.DisplayName);
            return LocalizationManager.GetString("HomeView_Greeting_Default");
        }
    }

    // ── Notifications ───────────────────────────────────────────────────

    public bool HasNoNotifications => Notifications.Count == 0;
    public int UnreadNotificationsCount => Notifications.Count(n => !n.IsRead);
    public bool HasUnreadNotifications => UnreadNotificationsCount > 0;

    internal void AddNotification(string title, string subtitle)
        => AddNotification(title, subtitle, icon: default);

    void IOwnerScopedState.AddNotification(string title, string subtitle)
        => AddNotification(title, subtitle, icon: default);

    private void AddNotification(string title, string subtitle, NotificationIcon? icon = null)
    {
        var now = DateTime.Now;
        var notificationIcon = icon ?? DefaultIcon;

        var item = new NotificationItemViewModel
        {
            Title = title,
            Subtitle = subtitle,
            Timestamp = now,
            Time = now.ToString("HH:mm"),
            IconData = notificationIcon.Data,
            IconUri = notificationIcon.Uri,
            IconWidth = notificationIcon.Width,
            IconHeight = notificationIcon.Height,
            Type = notificationIcon.Type,
        };

        InsertNotification(item);
        RaiseNotificationCountsChanged();

        // Persisted under the current owner; without one the item stays in memory until
        // the first owner is known.
        if (CurrentOwner is { } owner)
        {
            _ownerEverResolved = true;
            LastNotificationPersist = PersistNotificationAsync(item, owner.Kind, owner.Id, new NotificationRecord
            {
                Title = title,
                Subtitle = subtitle,
                IconData = notificationIcon.Data,
                IconUri = notificationIcon.Uri,
                IconWidth = notificationIcon.Width,
                IconHeight = notificationIcon.Height,
                CreatedAt = now,
                Type = notificationIcon.Type,
            });
        }
    }

    private async Task PersistNotificationAsync(
        NotificationItemViewModel notification, string ownerKind, string ownerId, NotificationRecord record)
    {
        int id;
        try
        {
            id = await _localStorage.RunOnStorageAsync(() =>
                _localStorage.AddNotification(ownerKind, ownerId, record, schedule: true));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist notification '{Title}'.", record.Title);
            return;
        }

        // The item can be deleted while the insert is still queued; the delete handler saw
        // StorageId 0 and wrote nothing, so the new row is removed here instead.
        if (notification.IsDeleted)
        {
            // Deleted before storage answered — remove the row just written.
            EnqueueStorageWrite(() => _localStorage.DeleteNotification(id, schedule: true));
            return;
        }

        // Set only after the row exists; read and delete write-backs check StorageId greater than
        // zero and skip items until this point.
        notification.StorageId = id;

        // A read mark made before the id was known was not written back; apply it now.
        if (notification.IsRead)
            EnqueueStorageWrite(() => _localStorage.SetNotificationRead(id, read: true, schedule: true));
    }

    private void EnqueueStorageWrite(Action write)
    {
        // Runs on the storage thread; a failure is only logged.
        _ = _localStorage.RunOnStorageAsync(write)
            .ContinueWith(t => _logger.LogError(t.Exception, "Queued storage write failed."),
                          CancellationToken.None,
                          TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                          TaskScheduler.Default);
    }

    private void OnNotificationItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NotificationItemViewModel.IsRead))
            return;

        // Skipped during mark-all and while the item has no storage id.
        if (!_suppressNotificationReadWrites
            && sender is NotificationItemViewModel { StorageId: > 0 } n)
        {
            var id = n.StorageId;
            var isRead = n.IsRead;
            EnqueueStorageWrite(() => _localStorage.SetNotificationRead(id, isRead, schedule: true));
        }

        OnPropertyChanged(nameof(UnreadNotificationsCount));
        OnPropertyChanged(nameof(HasUnreadNotifications));
    }
}
