/*
 * Checks that macros, presets, preset settings, key bindings, preferences and notifications
 * survive a trip through the cloud sync API. Each test signs in a fresh account, opens
 * LocalStorageService databases in temporary folders through NewDatabase, pushes changes with one
 * SyncCoordinator pass, and in the first test pulls them into a second database through
 * SettingsSyncService.OnSignedInAsync. Because XDG_DATA_HOME is process-wide, the class joins a
 * collection with parallel runs turned off, and Dispose closes each database before deleting its
 * folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.Common.Sync.Contracts;

namespace RenlaNor.Tests.Cloud;

/// <summary>Each database is made under its own data folder, which is read from the environment: run alone.</summary>
[CollectionDefinition(nameof(FreshDatabases), DisableParallelization = true)]
public sealed class FreshDatabases;

[Collection(nameof(FreshDatabases))]
public sealed class SettingsSyncTests(CloudStandIn cloud) : IDisposable
{
    /// <summary>
    /// Records are owned by a user kind, with the customer id string from SignInAsync as the owner.
    /// </summary>
    private const string User = LocalStorageService.OwnerKindUser;
    /// <summary>
    /// Every record here is saved and read under this one vendor and product pair.
    /// </summary>
    private const int Vid = 0x3554, Pid = 0xF58A;
    /// <summary>
    /// Every database opened by NewDatabase is kept here so that Dispose can close it and remove
    /// its folder.
    /// </summary>
    private readonly List<(LocalStorageService Storage, string Folder)> _databases = [];

    [Fact]
    public async Task PushedMacroAndPresetArePulledIntoAFreshDatabaseAtSignIn()
    {
        var (api, user, owner) = await SignInAsync();
        var first = NewDatabase();
        // SaveMacro returns the local row Id, which the key binding below refers to.
        var macroId = first.SaveMacro(User, owner, Vid, Pid, new MacroRecord
        {
            Name = "Burst", RepeatCount = 3, Mode = MacroRepeatMode.UntilReleased,
            Events = [new() { KeyCode = 4, IsPress = true }, new() { KeyCode = 4, IsPress = false, DelayMs = 30 }],
        });
        var presetId = first.SavePreset(User, owner, Vid, Pid, new PresetRecord { Name = "FPS", Description = "Low DPI" });
        first.InsertPresetSettings(presetId, [("dpi.activeStage", 2)]);
        // Key 5 is bound to the macro by its local Id; after the pull the binding must point to
        // the macro's Id in the second database.
        first.InsertPresetKeyMacroBindings(presetId, [(5, macroId)]);
        first.SetAppPreference(User, owner, SettingsRepository.PrefScrollLines, 7);
        // The preference is marked dirty by hand so that the push pass carries it along with the
        // macro and the preset.
        first.MarkSyncDirty(User, owner, "preferences.dirty", signal: false);
        first.AddNotification(User, owner, new NotificationRecord { Title = "Hello", Subtitle = "World", CreatedAt = DateTime.Now }, schedule: true);

        // After the push the first database should have no dirty macros or presets left.
        await PushAsync(api, first, user);
        var second = NewDatabase();
        // The second database is filled only by the sign-in pull, with no coordinator pass of its
        // own.
        var pull = new SettingsSyncService(api, second, user, new PresetConfigurationApplier(second), NullLogger<SettingsSyncService>.Instance);
        var changed = false;
        // The event is expected to fire because the pull brought in new data.
        pull.PullCompletedWithChanges += () => changed = true;
        await pull.OnSignedInAsync(user.CustomerId);

        Assert.Empty(first.GetDirtyMacros(User, owner));
        Assert.Empty(first.GetDirtyPresets(User, owner));
        var macro = Assert.Single(second.GetMacros(User, owner, Vid, Pid));
        // The Uid created on the first device is kept on the second, while the row Id is local to
        // each database.
        Assert.Equal((first.GetMacros(User, owner, Vid, Pid)[0].Uid, "Burst", 3, MacroRepeatMode.UntilReleased), (macro.Uid, macro.Name, macro.RepeatCount, macro.Mode));
        // The first event had no delay set and comes back with a delay of 0.
        Assert.Equal([(4, true, 0), (4, false, 30)], macro.Events.Select(e => ((int)e.KeyCode, e.IsPress, e.DelayMs)));
        Assert.False(macro.IsDirty);
        var preset = Assert.Single(second.GetPresets(User, owner, Vid, Pid));
        Assert.Equal(("FPS", "Low DPI"), (preset.Name, preset.Description));
        // A pulled preset carries the server's timestamp, which later updates send back to detect
        // conflicts.
        Assert.NotNull(preset.ServerUpdatedAt);
        Assert.Equal(2, second.GetPresetSettings(preset.Id)["dpi.activeStage"]);
        Assert.Equal([(5, (int?)macro.Id)], second.GetPresetKeyMacroBindings(preset.Id));
        Assert.Equal(7, second.GetAppPreference(User, owner, SettingsRepository.PrefScrollLines));
        Assert.Equal(("Hello", "World"), second.GetNotifications(User, owner).Select(n => (n.Title, n.Subtitle)).Single());
        Assert.True(changed);
        // Pulled records are not dirty, so they are not pushed straight back.
        Assert.Empty(second.GetDirtyMacros(User, owner));
    }

    [Fact]
    public async Task StaleUpdatedAtMeetsTheConflictAndTheLocalEditIsPushedOverTheServerCopy()
    {
        var (api, user, owner) = await SignInAsync();
        var storage = NewDatabase();
        var macroId = storage.SaveMacro(User, owner, Vid, Pid, new MacroRecord { Name = "Mine", RepeatCount = 1 });
        await PushAsync(api, storage, user);
        var uid = storage.GetMacros(User, owner, Vid, Pid)[0].Uid;
        // This timestamp is captured before the other device's edit, so it goes stale once that
        // edit lands.
        var stale = storage.GetMacros(User, owner, Vid, Pid)[0].ServerUpdatedAt;

        // Another device renames it on the server, then this one renames it locally.
        var elsewhere = (await api.GetMacroAsync(user.SessionToken, uid)).Macro!;
        elsewhere.Name = "Theirs";
        // The edit sent with the current UpdatedAt is accepted and moves the server timestamp
        // forward.
        Assert.True((await api.UpdateMacroAsync(user.SessionToken, ToUpdate(elsewhere, elsewhere.UpdatedAt))).Success);
        // The same update sent with the stale timestamp is refused with MACRO_CONFLICT.
        var refused = await api.UpdateMacroAsync(user.SessionToken, ToUpdate(elsewhere, stale));
        // Saving with the existing Id overwrites the local macro, so the push below has a local
        // edit to send.
        storage.SaveMacro(User, owner, Vid, Pid, new MacroRecord { Id = macroId, Name = "Local", RepeatCount = 1 });
        // The push runs into the conflict, yet the assertions expect the local name on the server
        // and the local copy to hold the server's new timestamp.
        await PushAsync(api, storage, user);

        Assert.Equal("MACRO_CONFLICT", refused.ErrorCode);
        var server = (await api.GetMacroAsync(user.SessionToken, uid)).Macro!;
        var local = storage.GetMacros(User, owner, Vid, Pid)[0];
        Assert.Equal("Local", server.Name);
        Assert.Equal(server.UpdatedAt, local.ServerUpdatedAt);
        Assert.False(local.IsDirty);
    }

    /// <summary>
    /// Copies every macro field and sets UpdatedAt to the chosen value, which the server compares
    /// with its own copy.
    /// </summary>
    private static MacroUpdateRequest ToUpdate(MacroDto macro, string? updatedAt) => new()
    {
        Uid = macro.Uid, VendorId = macro.VendorId, ProductId = macro.ProductId, Name = macro.Name,
        RepeatCount = macro.RepeatCount, RepeatMode = macro.RepeatMode, Events = macro.Events, UpdatedAt = updatedAt,
    };

    private async Task<(SyncApiService Api, UserProfile User, string OwnerId)> SignInAsync()
    {
        // One ApiHttpClient serves both the sign-in and the SyncApiService that is returned.
        var http = cloud.NewClient();
        var (_, token, customerId) = await cloud.SignedInAsync(new AuthApiService(http));
        // The owner id is the customer id as a string, which is how every record in these tests is
        // keyed.
        return (new SyncApiService(http), new UserProfile { CustomerId = customerId, SessionToken = token }, customerId.ToString());
    }

    /// <summary>One push pass of the sync coordinator, run to its end.</summary>
    private static async Task PushAsync(SyncApiService api, LocalStorageService storage, UserProfile user)
    {
        var settingsSync = new SettingsSyncService(api, storage, user, new PresetConfigurationApplier(storage), NullLogger<SettingsSyncService>.Instance);
        // The coordinator gets the settings service and a 1 ms interval.
        using var coordinator = new SyncCoordinator(api, storage, user, new PresetConfigurationBuilder(storage), settingsSync,
            NullLogger<SyncCoordinator>.Instance, TimeSpan.FromMilliseconds(1));
        // Signal starts a pass that runs on its own, and CurrentPassTask stays null until that
        // pass has begun.
        coordinator.Signal();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The null check is polled every 10 ms, and the 30-second timeout cancels this wait as
        // well as the wait for the pass to finish.
        while (coordinator.CurrentPassTask is null)
            await Task.Delay(10, timeout.Token);
        await coordinator.CurrentPassTask.WaitAsync(timeout.Token);
    }

    private LocalStorageService NewDatabase()
    {
        // Each database gets a new temporary folder, so the two databases in the first test never
        // share a file.
        var folder = Directory.CreateTempSubdirectory("renlanor-cloud-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // XDG_DATA_HOME is set only while LocalStorageService is constructed, which is when the
        // test expects the data folder to be read.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            var storage = new LocalStorageService();
            _databases.Add((storage, folder));
            return storage;
        }
        finally
        {
            // The earlier value is put back even if construction throws, so later databases and
            // tests are not affected.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    public void Dispose()
    {
        foreach (var (storage, folder) in _databases)
        {
            // Each database is disposed before its folder is deleted.
            storage.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
