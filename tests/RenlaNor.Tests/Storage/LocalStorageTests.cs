/*
 * Exercises the local SQLite store end to end through a fresh temporary data folder per test. The
 * macro, preset, device-card and notification tests share one pattern: data is saved, listed,
 * edited and deleted under an owner kind and id. They check that deleting a row the server already
 * knows leaves a sync tombstone, while a local-only row leaves none. Other tests cover the
 * settings repository and the guest session's life cycle and migration to a signed-in user. They
 * also cover saved sign-in and sync marks across a restart, and the background storage lane around
 * shutdown.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Models.Settings;
using RenlaNor.App.Services;

namespace RenlaNor.Tests.Storage;

/// <summary>
/// Each test opens the store on a fresh temporary data folder, pointed at through the
/// environment the App's data folder is read from.
/// </summary>
public sealed class LocalStorageTests : IDisposable
{
    /// <summary>
    /// Owner kind for signed-in users; most tests store rows under this kind with owner id "7".
    /// </summary>
    private const string User = LocalStorageService.OwnerKindUser;
    /// <summary>
    /// Each test instance gets its own folder, so rows from one test never reach another; Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-storage-").FullName;
    /// <summary>
    /// Not readonly because Reopen swaps in a new service on the same folder.
    /// </summary>
    private LocalStorageService _storage;

    public LocalStorageTests() => _storage = Open();

    /// <summary>
    /// Both variables are set to the temp folder so the service finds it whichever one the platform
    /// reads.
    /// </summary>
    private LocalStorageService Open()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        return new LocalStorageService();
    }

    /// <summary>
    /// Disposes before reopening so the new service opens a database file the old one has released.
    /// </summary>
    private void Reopen()
    {
        _storage.Dispose();
        _storage = Open();
    }

    public void Dispose()
    {
        _storage.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    /// <summary>
    /// The owner is settable so a test can switch the current owner after the repository is built
    /// and see the same repository read as someone else.
    /// </summary>
    private sealed class Owner(SettingsOwner? current) : ICurrentOwnerProvider
    {
        public SettingsOwner? Current { get; set; } = current;
        public SettingsOwner? GetCurrent() => Current;
    }

    [Fact]
    public async Task DeviceSettingsAreSavedAndReadBackPerOwner()
    {
        // Constructing the service alone creates the database under a "RenlaNor" subfolder of the
        // data home.
        Assert.True(File.Exists(Path.Combine(_dataHome, "RenlaNor", "storage.db")));
        var owner = new Owner(new SettingsOwner(User, "7"));
        var repository = new SettingsRepository(_storage, owner);

        // Two stages are saved first so the follow-up save with one stage shows the replacement.
        await repository.SaveDpiPresetsAsync(0x3554, 0xF58A, "k1", new DpiPresetsSettings([new(0, 800, 1, 2, 3), new(1, 1600, 4, 5, 6)]));
        // A smaller ladder replaces every stage key, so stage 1 is gone.
        await repository.SaveDpiPresetsAsync(0x3554, 0xF58A, "k1", new DpiPresetsSettings([new(0, 400, 1, 2, 3)]));
        // Effect settings are keyed by effect name, and "wave" is both the selected effect and the
        // stored entry.
        await repository.SaveRgbAsync(0x3554, 0xF58A, "k1", new RgbDeviceSettings(false, "wave",
            new() { ["wave"] = new PerEffectSettings("#FF0000", 50, 3, true) }));
        await repository.SaveMouseSettingsAsync(0x3554, 0xF58A, "k1", new MouseSettingsPayload(4, 2));
        await repository.SaveAppPreferencesAsync(new AppPreferencesPayload(true, 5, 400, 60, 1));

        var dpi = await repository.LoadDpiPresetsAsync(0x3554, 0xF58A, "k1");
        Assert.Equal(400, Assert.Single(dpi!.Stages).DpiValue);
        var rgb = await repository.LoadRgbAsync(0x3554, 0xF58A, "k1");
        Assert.False(rgb!.IsEnabled);
        Assert.Equal(new PerEffectSettings("#FF0000", 50, 3, true), rgb.Effects["wave"]);
        Assert.Equal(new MouseSettingsPayload(4, 2), await repository.LoadMouseSettingsAsync(0x3554, 0xF58A, "k1"));
        Assert.Equal(new AppPreferencesPayload(true, 5, 400, 60, 1), await repository.LoadAppPreferencesAsync());
        // Saving app preferences leaves a "preferences.dirty" sync mark for the owner.
        Assert.NotNull(_storage.GetSyncMeta(User, "7", "preferences.dirty"));

        // Another owner, and another unit of the same device, see nothing.
        Assert.Null(await repository.LoadDpiPresetsAsync(0x3554, 0xF58A, "k2"));
        // A random guest id guarantees no rows exist for this owner.
        owner.Current = new SettingsOwner("guest", Guid.NewGuid().ToString());
        Assert.Null(await repository.LoadRgbAsync(0x3554, 0xF58A, "k1"));
        Assert.Null(await repository.LoadAppPreferencesAsync());
    }

    [Fact]
    public void MacroIsSavedListedRenamedAndDeletedWithATombstoneOnlyWhenSynced()
    {
        // A press and a release of the same key, the release 30 ms after the press.
        var events = new List<MacroEventRecord> { new() { KeyCode = 4, IsPress = true, DelayMs = 0 }, new() { KeyCode = 4, IsPress = false, DelayMs = 30 } };
        // A record with no Id is inserted, and SaveMacro returns the new row's id.
        var local = _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Name = "local", RepeatCount = 2, Mode = MacroRepeatMode.UntilReleased, Events = events });
        var synced = _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Name = "synced", RepeatCount = 1, Events = events });
        // Giving the macro a server timestamp is what makes it count as synced, so its later
        // deletion writes a tombstone.
        _storage.SetMacroServerUpdatedAt(synced, "2026-01-01T00:00:00Z");
        // Passing an existing Id updates that row in place rather than inserting a third macro.
        _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Id = local, Name = "renamed", RepeatCount = 2, Mode = MacroRepeatMode.UntilReleased, Events = events });

        var listed = _storage.GetMacros(User, "7", 1, 2);
        Assert.Equal(["renamed", "synced"], listed.Select(m => m.Name));
        Assert.Equal(MacroRepeatMode.UntilReleased, listed[0].Mode);
        // Mode and every event survive the round trip, including the zero and 30 ms delays.
        Assert.Equal([(4, true, 0), (4, false, 30)], listed[0].Events.Select(e => ((int)e.KeyCode, e.IsPress, e.DelayMs)));
        // Both macros still count as dirty, the synced one included, since both were saved
        // locally.
        Assert.Equal(2, _storage.GetDirtyMacros(User, "7").Count);

        // Saving an edit keeps the uid the sync knows the macro by.
        var uid = listed[1].Uid;
        _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Id = synced, Name = "synced", RepeatCount = 3, Events = events });
        Assert.Equal(uid, _storage.GetMacros(User, "7", 1, 2)[1].Uid);

        // The counter is attached after all the saves, so only the two deletions below can raise
        // it.
        var raised = 0;
        _storage.SyncRelevantDataChanged += () => raised++;
        _storage.DeleteMacro(local);
        Assert.Empty(_storage.GetSyncTombstones(User, "7", LocalStorageService.TombstoneKindMacro));
        _storage.DeleteMacro(synced);
        var tombstone = Assert.Single(_storage.GetSyncTombstones(User, "7", LocalStorageService.TombstoneKindMacro));
        Assert.Equal((uid, 1, 2, "2026-01-01T00:00:00Z"), tombstone);
        // Across the two deletions the event fires once.
        Assert.Equal(1, raised);
        Assert.Empty(_storage.GetMacros(User, "7", 1, 2));

        // A pulled copy keeps the server's uid and is stored clean, so it is not pushed back.
        var pulled = _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Name = "pulled", Uid = "srv-1", ServerUpdatedAt = "t1" });
        Assert.Equal(pulled, _storage.GetMacroIdsByUid(User, "7")["srv-1"]);
        Assert.Empty(_storage.GetDirtyMacros(User, "7"));
    }

    [Fact]
    public void PresetWithItsSnapshotIsSavedListedRenamedAndDeletedWithATombstoneOnlyWhenSynced()
    {
        // Both presets ask to be default; the listing below shows the first lost its flag when the
        // second was saved.
        var first = _storage.SavePreset(User, "7", 1, 2, new PresetRecord { Name = "first", Description = "d", IsDefault = true });
        var second = _storage.SavePreset(User, "7", 1, 2, new PresetRecord { Name = "second", IsDefault = true });
        _storage.RenamePreset(first, "renamed");
        // Device state is written for unit "k1" only, and the snapshot below is captured from it.
        _storage.SetDeviceSetting(User, "7", 1, 2, "k1", "dpi.activeStage", 2);
        _storage.SaveRgbState(User, "7", 1, 2, "k1", true, "static", [new RgbEffectRecord { EffectKey = "static", Hex = "#00FF00" }]);
        // The snapshot copies unit k1's settings and RGB state into preset "second".
        _storage.CapturePresetSnapshot(second, User, "7", 1, 2, "k1");

        var listed = _storage.GetPresets(User, "7", 1, 2);
        Assert.Equal([("renamed", false), ("second", true)], listed.Select(p => (p.Name, p.IsDefault)));
        Assert.Equal(2, _storage.GetPresetSettings(second)["dpi.activeStage"]);
        Assert.Equal("#00FF00", Assert.Single(_storage.GetPresetRgbState(second)!.Effects).Hex);

        // Applying the preset elsewhere copies its snapshot into that unit and marks the device state.
        _storage.SetAppliedPreset(User, "7", 1, 2, "k2", second);
        Assert.Equal(2, _storage.GetDeviceSettings(User, "7", 1, 2, "k2")["dpi.activeStage"]);
        Assert.Equal([("k2", second)], _storage.GetAppliedPresets(User, "7", 1, 2));
        // The dirty mark key is built from the settings vendor and product ids, here 1 and 2.
        Assert.NotNull(_storage.GetSyncMeta(User, "7", LocalStorageService.SyncMetaDeviceStateDirty(1, 2)));

        _storage.DeletePreset(first);
        // "first" was never given a server timestamp, so its deletion leaves no tombstone.
        Assert.Empty(_storage.GetSyncTombstones(User, "7", LocalStorageService.TombstoneKindPreset));
        _storage.SetPresetServerUpdatedAt(second, "u1");
        _storage.DeletePreset(second);
        Assert.Equal("u1", Assert.Single(_storage.GetSyncTombstones(User, "7", LocalStorageService.TombstoneKindPreset)).ServerUpdatedAt);
        Assert.Empty(_storage.GetPresets(User, "7", 1, 2));
        // Deleting a preset also removes its settings snapshot and every applied-preset link to
        // it.
        Assert.Empty(_storage.GetPresetSettings(second));
        Assert.Empty(_storage.GetAppliedPresets(User, "7", 1, 2));
    }

    [Fact]
    public void PresetConfigurationBuiltForSyncIsAppliedBackUnchanged()
    {
        // The macro's local id is what preset bindings store; the sync payload refers to it by uid
        // instead.
        var macro = _storage.SaveMacro(User, "7", 1, 2, new MacroRecord { Name = "m" });
        var source = _storage.SavePreset(User, "7", 1, 2, new PresetRecord { Name = "source" });
        _storage.InsertPresetRgbState(source, false, "wave", [new RgbEffectRecord { EffectKey = "wave", Hex = "#123456", Brightness = 40, Speed = 2, IsRainbow = true }]);
        _storage.InsertPresetSettings(source, [("pollingRate.hz", 1000)]);
        _storage.InsertPresetActuation(source, [new ActuationRecord(3, 150, 120, true, 20, 30)]);
        _storage.InsertPresetExtendedKeys(source, [ExtendedKeyRecord.Socd(5, 9, 2)]);
        _storage.InsertPresetKeyBindings(source, [(0x04, 0x10, 0x02, 0x05)]);
        // One button binding points at the macro and one has no macro, so both forms must
        // round-trip.
        _storage.InsertPresetButtonBindings(source, [(1, 7, macro), (2, 3, null)]);
        _storage.InsertPresetKeyMacroBindings(source, [(12, macro)]);
        var uid = _storage.GetMacros(User, "7", 1, 2)[0].Uid;

        // The builder swaps the local macro id for its uid, using the map it is given.
        var configuration = new PresetConfigurationBuilder(_storage).Build(source, new Dictionary<int, string> { [macro] = uid });
        // Serialising to a JsonElement is the form the applier reads, as it would from a sync
        // response.
        var json = JsonSerializer.SerializeToElement(configuration);
        var target = _storage.SavePreset(User, "7", 1, 2, new PresetRecord { Name = "target" });
        // The applier maps the uid back to a local macro id before writing bindings for the target
        // preset.
        new PresetConfigurationApplier(_storage).Apply(target, json, new Dictionary<string, int> { [uid] = macro });

        var rgb = _storage.GetPresetRgbState(target)!;
        Assert.Equal((false, "wave"), (rgb.IsEnabled, rgb.SelectedEffect));
        // Brightness and speed read back as doubles, hence 40.0 and 2.0.
        Assert.Equal(("wave", "#123456", 40.0, 2.0, true), rgb.Effects.Select(e => (e.EffectKey, e.Hex, e.Brightness, e.Speed, e.IsRainbow)).Single());
        Assert.Equal(_storage.GetPresetSettings(source), _storage.GetPresetSettings(target));
        Assert.Equal(_storage.GetPresetActuation(source), _storage.GetPresetActuation(target));
        Assert.Equal(_storage.GetPresetExtendedKeys(source), _storage.GetPresetExtendedKeys(target));
        Assert.Equal(_storage.GetPresetKeyBindings(source), _storage.GetPresetKeyBindings(target));
        Assert.Equal(_storage.GetPresetButtonBindings(source), _storage.GetPresetButtonBindings(target));
        Assert.Equal(_storage.GetPresetKeyMacroBindings(source), _storage.GetPresetKeyMacroBindings(target));
    }

    [Fact]
    public void DeviceCardsAreStoredUpdatedAndDeletedWithTheirRosterMarks()
    {
        var card = new DeviceRecord { Name = "Taipan", VendorId = 0x3554, ProductId = 0xF58A, SettingsVendorId = 1, SettingsProductId = 2, BatteryLevel = 80 };
        // AddDevice returns the row id, which is stored on the card so the next call updates it.
        card.Id = _storage.AddDevice(User, "7", card, schedule: true);
        card.Name = "Taipan Pro";
        // Adding a card that already carries an Id updates that row and returns the same id.
        Assert.Equal(card.Id, _storage.AddDevice(User, "7", card, schedule: true));
        _storage.SetDeviceLowBatteryAnnouncedBand(User, "7", card.Id, 2);

        var stored = Assert.Single(_storage.GetDevices(User, "7"));
        Assert.Equal(("Taipan Pro", 80, 2), (stored.Name, stored.BatteryLevel, stored.LowBatteryAnnouncedBand));
        // Both adds were scheduled, yet only one roster mark exists, keyed by settings vendor and
        // product ids 1 and 2.
        Assert.Equal(["deviceroster.1:2.add"], _storage.GetSyncMetaByPrefix(User, "7", "deviceroster.").Select(m => m.Key));

        _storage.DeleteDevice(User, "7", card.Id);
        Assert.Empty(_storage.GetDevices(User, "7"));
        // Deleting the card replaces the "add" mark with a "remove" mark for the same ids.
        Assert.Equal(["deviceroster.1:2.remove"], _storage.GetSyncMetaByPrefix(User, "7", "deviceroster.").Select(m => m.Key));

        // The guest session's cards are written as one snapshot under the session's id.
        var guest = Guid.NewGuid();
        _storage.InitializeSession(guest);
        // Each Flush replaces the session's whole card list, so the second call drops "a".
        _storage.Flush([new DeviceRecord { Name = "a" }, new DeviceRecord { Name = "b" }]);
        _storage.Flush([new DeviceRecord { Name = "b" }]);
        Assert.Equal(["b"], _storage.GetDevices("guest", guest.ToString()).Select(d => d.Name));
    }

    [Fact]
    public void NotificationsAreListedNewestFirstMarkedReadAndDeleted()
    {
        // Local time is used, and the exact value must survive storage, as checked below.
        var now = DateTime.Now;
        var older = _storage.AddNotification(User, "7", new NotificationRecord { Title = "older", CreatedAt = now.AddMinutes(-5) }, schedule: true);
        var newer = _storage.AddNotification(User, "7", new NotificationRecord { Title = "newer", CreatedAt = now }, schedule: true);
        // Written for a different owner and unscheduled; it must not show up in the user's list.
        _storage.AddNotification("guest", "g", new NotificationRecord { Title = "guest", CreatedAt = now }, schedule: false);

        var listed = _storage.GetNotifications(User, "7");
        Assert.Equal(["newer", "older"], listed.Select(n => n.Title));
        Assert.Equal(now, listed[0].CreatedAt);

        _storage.SetNotificationRead(older, read: true, schedule: true);
        Assert.True(_storage.GetNotifications(User, "7").Single(n => n.Id == older).IsRead);

        // A row the server knows leaves a tombstone named by its server id; a local-only row does not.
        Assert.True(_storage.SetNotificationServerId(older, 9000000001));
        _storage.DeleteNotification(older, schedule: true);
        _storage.DeleteNotification(newer, schedule: true);
        // The tombstone's uid is the server id as text, not the local row id.
        Assert.Equal("9000000001", Assert.Single(_storage.GetSyncTombstones(User, "7", LocalStorageService.TombstoneKindNotification)).Uid);
        Assert.Empty(_storage.GetNotifications(User, "7"));
        Assert.False(_storage.SetNotificationServerId(newer, 1));

        _storage.DeleteAllNotifications("guest", "g");
        Assert.Empty(_storage.GetNotifications("guest", "g"));
    }

    [Fact]
    public async Task GuestSessionStartsExpiresAndMigratesToTheNewUser()
    {
        var guest = Guid.NewGuid();
        var guestId = guest.ToString();
        _storage.InitializeSession(guest);
        // The third element of the session state is not needed here.
        var (state, sessionId, _) = _storage.GetSessionState();
        Assert.Equal((SessionState.Active, guest), (state, sessionId));

        var repository = new SettingsRepository(_storage, new Owner(new SettingsOwner("guest", guestId)));
        // Written through the guest-bound repository, which keeps reading as the guest after
        // migration.
        await repository.SavePollingRateAsync(1, 2, "k1", 500);
        var macro = _storage.SaveMacro("guest", guestId, 1, 2, new MacroRecord { Name = "m", Events = [new() { KeyCode = 5, IsPress = true }] });
        var preset = _storage.SavePreset("guest", guestId, 1, 2, new PresetRecord { Name = "p" });
        // Binds key 3 to the guest's macro so the test can check that the binding follows the
        // macro's new id.
        _storage.InsertPresetKeyMacroBindings(preset, [(3, macro)]);
        _storage.SetAppliedPreset("guest", guestId, 1, 2, "k2", preset);

        // Customer id 42 becomes owner id "42" under the user owner kind.
        await _storage.MigrateGuestToUserAsync(guest, 42);

        var user = new SettingsRepository(_storage, new Owner(new SettingsOwner(User, "42")));
        Assert.Equal(500, await user.LoadPollingRateAsync(1, 2, "k1"));
        var userMacro = Assert.Single(_storage.GetMacros(User, "42", 1, 2));
        var userPreset = Assert.Single(_storage.GetPresets(User, "42", 1, 2));
        // Migration copies the macro into a new row instead of reassigning it.
        Assert.NotEqual(macro, userMacro.Id);
        Assert.Equal(5, Assert.Single(userMacro.Events).KeyCode);
        // The binding now points at the user's copy of the macro, not the guest's id.
        Assert.Equal([(3, (int?)userMacro.Id)], _storage.GetPresetKeyMacroBindings(userPreset.Id));
        Assert.Equal([("k2", userPreset.Id)], _storage.GetAppliedPresets(User, "42", 1, 2));
        // The migrated preset is dirty, so it will be pushed for the new user.
        Assert.Single(_storage.GetDirtyPresets(User, "42"));

        // Past the session length the session reads as expired; clearing the data leaves no guest rows.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(_dataHome, "RenlaNor", "storage.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE app_session SET started_at = $at";
            // Backdating the start by exactly the session length puts the session at its expiry.
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.AddHours(-AppSettings.SessionTimeHours).ToString("O"));
            command.ExecuteNonQuery();
        }
        Assert.Equal(SessionState.Expired, _storage.GetSessionState().State);
        // Clearing data removes the guest session and guest rows, while the migrated user's macro
        // stays.
        _storage.ClearData();
        Assert.Equal(SessionState.None, _storage.GetSessionState().State);
        // The repository still reads as the guest, whose settings are now gone.
        Assert.Null(await repository.LoadPollingRateAsync(1, 2, "k1"));
        Assert.Empty(_storage.GetAppliedPresets("guest", guestId, 1, 2));
        Assert.Empty(_storage.GetMacros("guest", guestId, 1, 2));
        Assert.Single(_storage.GetMacros(User, "42", 1, 2));
    }

    [Fact]
    public void SavedSignInAndSyncMarksSurviveARestartAndSignInIsCleared()
    {
        // The expiry is UTC so the value read back compares equal, kind included.
        var expires = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        _storage.SaveAuth(42, "a@b.c", "nick", "token-1", expires);
        _storage.MarkSyncDirty(User, "42", "preferences.dirty");
        // Sync marks are stored as text holding a number, which later marks are compared against.
        var before = long.Parse(_storage.GetSyncMeta(User, "42", "preferences.dirty")!);

        // Reopening reads the same database file through a new service instance.
        Reopen();
        var saved = _storage.LoadSavedAuth()!;
        Assert.Equal((42, "a@b.c", "nick", "token-1", expires), (saved.CustomerId, saved.Email, saved.Nickname, saved.Token, saved.TokenExpiresAtUtc));
        // A mark written after a restart never repeats one written before it.
        _storage.MarkSyncDirty(User, "42", "devicestate.1:2.dirty");
        Assert.True(long.Parse(_storage.GetSyncMeta(User, "42", "devicestate.1:2.dirty")!) > before);

        _storage.ClearSavedAuth();
        Assert.Null(_storage.LoadSavedAuth());
    }

    [Fact]
    public async Task StorageLaneFaultsOnErrorsAndAnswersDefaultAfterShutdown()
    {
        // A delegate with a result runs on the storage lane and its value comes back through the
        // task.
        Assert.Equal(3, await _storage.RunOnStorageAsync(() => 3));
        // The Action cast selects the overload without a result; the exception reaches the
        // awaiting caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _storage.RunOnStorageAsync(new Action(() => throw new InvalidOperationException())));
        // Queued before Dispose, this work still completes with a result.
        var queued = _storage.RunOnStorageAsync(() => _storage.GetDevices(User, "7"));
        _storage.Dispose();
        Assert.NotNull(await queued);
        // After shutdown no work runs and the call returns the default value, null for a list.
        Assert.Null(await _storage.RunOnStorageAsync(() => _storage.GetDevices(User, "7")));
        Assert.True(_storage.IsShutDown);
    }
}
