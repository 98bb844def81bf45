/*
 * Keeps the app's local records in SQLite: device cards, notifications, per-device settings
 * buckets, app preferences, macros, presets and preset snapshots. Public members do their storage
 * work inside Locked, and writes that touch several rows share one transaction on _connection so
 * they commit or roll back together; the *Core helpers that take a transaction expect the caller
 * to hold the lock and pass it in. Per-device data is keyed by the owner, vendor, product and
 * device-key bucket that Bucket builds and BucketWhere matches. Sync-relevant edits bump local_rev
 * and set is_dirty or a sync-meta mark, and RaiseSyncRelevantDataChanged is called only after
 * Locked has returned. Presets copy bucket rows into snapshot tables on capture and copy them back
 * on apply.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Devices, notifications, per-device settings, app preferences, macros, presets and their
/// snapshots. Every member takes the lock; none may be called while it is held.
/// </summary>
public sealed partial class LocalStorageService
{
    /// <summary>
    /// Runs work while holding the store's lock and hands back whatever it returns.
    /// </summary>
    private T Locked<T>(Func<T> work)
    {
        // AcquireLock sits before the try, so if acquiring fails, the finally never releases a
        // lock this call does not hold.
        AcquireLock();
        try
        {
            return work();
        }
        finally
        {
            // Because the release is in finally, an exception from work, such as a SQLite error or
            // a reader cast, still frees the lock for the next caller.
            _lock.Release();
        }
    }

    /// <summary>
    /// Adapter for void work: returning a dummy true lets it reuse the generic overload's acquire
    /// and release logic.
    /// </summary>
    private void Locked(Action work) => Locked(() =>
    {
        work();
        return true;
    });

    /// <summary>
    /// Builds a command on the shared connection and binds values as named parameters rather than
    /// splicing them into the SQL text.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? transaction, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        // A null value becomes DBNull.Value, which is how ADO.NET parameters express SQL NULL; for
        // example, a null ServerId passed to AddNotification is stored as NULL.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private int Execute(string sql, SqliteTransaction? transaction, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, transaction, parameters);
        // Returns the affected row count, and callers act on it: AddDevice falls back to an insert
        // when its update hits 0 rows, and DeleteNotification learns whether a tombstone was
        // written.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every row is read into a list before the reader is disposed, so callers can run further
    /// queries after it returns, as GetMacros does for each macro.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, null, parameters);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read()) result.Add(read(reader));
        return result;
    }

    /// <summary>
    /// A null deviceKey becomes an empty string because BucketWhere compares device_key with =, and
    /// = never matches NULL; writing and querying the same non-null value keeps such rows findable.
    /// </summary>
    private static (string, object?)[] Bucket(string ownerKind, string ownerId, int vendorId, int productId, string? deviceKey) =>
        [("$ok", ownerKind), ("$oi", ownerId), ("$v", vendorId), ("$p", productId), ("$dk", deviceKey ?? string.Empty)];

    /// <summary>
    /// The parameter names here must match the five names that Bucket produces.
    /// </summary>
    private const string BucketWhere = "owner_kind = $ok AND owner_id = $oi AND vendor_id = $v AND product_id = $p AND device_key = $dk";

    /// <summary>
    /// Stores fixed-width UTC round-trip strings ending in Z, so ordering by the text column, as
    /// GetNotifications does with created_at, matches time order.
    /// </summary>
    private static string Iso(DateTime value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the UTC kind given by the trailing Z, so ToLocalTime converts the value
    /// instead of treating it as already local.
    /// </summary>
    private static DateTime ParseIso(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();

    // ---- Per-device settings ----

    public RgbStateRecord? GetRgbState(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        var state = Query($"SELECT is_enabled, selected_effect FROM device_rgb WHERE {BucketWhere}",
            r => new RgbStateRecord { IsEnabled = r.GetInt32(0) != 0, SelectedEffect = r.GetString(1) }, bucket).FirstOrDefault();
        // Without the main device_rgb row the device has no lighting state, even if effect rows
        // exist; GetPresetRgbState treats that case differently.
        if (state is null) return null;
        // Effects are read in rowid order, which follows the order in which SaveRgbState's loop
        // inserted them.
        state.Effects = Query($"SELECT effect_key, hex, brightness, speed, is_rainbow FROM device_rgb_effect WHERE {BucketWhere} ORDER BY rowid",
            ReadEffect, bucket);
        return state;
    });

    /// <summary>
    /// Shared by the device and preset reads, so both SELECTs must list the effect columns in this
    /// order.
    /// </summary>
    private static RgbEffectRecord ReadEffect(SqliteDataReader r) => new()
    {
        EffectKey = r.GetString(0), Hex = r.GetString(1), Brightness = r.GetDouble(2), Speed = r.GetDouble(3), IsRainbow = r.GetInt32(4) != 0,
    };

    /// <summary>Replaces the device's lighting state and all of its effect rows.</summary>
    public void SaveRgbState(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        bool isEnabled, string? selectedEffect, List<RgbEffectRecord> effects) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        using var tx = _connection.BeginTransaction();
        // INSERT OR REPLACE keeps one device_rgb row per bucket; a null selectedEffect is stored
        // as empty text because GetRgbState reads that column with GetString and no null check.
        Execute($"INSERT OR REPLACE INTO device_rgb ({BucketKey}, is_enabled, selected_effect) VALUES ($ok, $oi, $v, $p, $dk, $en, $sel)", tx,
            [.. bucket, ("$en", isEnabled ? 1 : 0), ("$sel", selectedEffect ?? string.Empty)]);
        // All effect rows are deleted and then re-inserted, so effects missing from the list are
        // removed rather than left behind.
        Execute($"DELETE FROM device_rgb_effect WHERE {BucketWhere}", tx, bucket);
        foreach (var e in effects)
            Execute($"INSERT OR REPLACE INTO device_rgb_effect ({BucketKey}, effect_key, hex, brightness, speed, is_rainbow) VALUES ($ok, $oi, $v, $p, $dk, $k, $hex, $b, $s, $r)", tx,
                [.. bucket, ("$k", e.EffectKey), ("$hex", e.Hex), ("$b", e.Brightness), ("$s", e.Speed), ("$r", e.IsRainbow ? 1 : 0)]);
        tx.Commit();
    });

    public Dictionary<string, double> GetDeviceSettings(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey) => Locked(() =>
        Query($"SELECT key, value FROM device_settings WHERE {BucketWhere}", r => (Key: r.GetString(0), Value: r.GetDouble(1)),
            Bucket(ownerKind, ownerId, vendorId, productId, deviceKey)).ToDictionary(x => x.Key, x => x.Value));

    /// <summary>
    /// Single-value form of SetDeviceSettings, which takes the lock and opens the transaction for
    /// it.
    /// </summary>
    public void SetDeviceSetting(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey, string key, double value) =>
        SetDeviceSettings(ownerKind, ownerId, vendorId, productId, deviceKey, [(key, value)]);

    public void SetDeviceSettings(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        IEnumerable<(string Key, double Value)> values) => Locked(() =>
    {
        // Upserts the batch in one transaction; keys not in values keep their stored numbers.
        using var tx = _connection.BeginTransaction();
        UpsertDeviceSettings(tx, Bucket(ownerKind, ownerId, vendorId, productId, deviceKey), values);
        tx.Commit();
    });

    /// <summary>Drops every setting under <paramref name="prefix"/>, then writes <paramref name="values"/>.</summary>
    public void ReplaceDeviceSettingsWithPrefix(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        string prefix, List<(string Key, double Value)> values) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        using var tx = _connection.BeginTransaction();
        // substr(key, 1, length($prefix)) = $prefix is a literal prefix test: with prefix "rgb."
        // the key "rgb.speed" is deleted and "rgbx" is not, and % or _ in the prefix have no
        // wildcard meaning as they would with LIKE.
        Execute($"DELETE FROM device_settings WHERE {BucketWhere} AND substr(key, 1, length($prefix)) = $prefix", tx, [.. bucket, ("$prefix", prefix)]);
        // The new values are written in the same transaction as the delete, so a failure brings
        // back the old prefixed settings.
        UpsertDeviceSettings(tx, bucket, values);
        tx.Commit();
    });

    /// <summary>
    /// Expects the caller to hold the lock and the open transaction; it neither locks nor commits.
    /// </summary>
    private void UpsertDeviceSettings(SqliteTransaction tx, (string, object?)[] bucket, IEnumerable<(string Key, double Value)> values)
    {
        foreach (var (key, value) in values)
            Execute($"INSERT OR REPLACE INTO device_settings ({BucketKey}, key, value) VALUES ($ok, $oi, $v, $p, $dk, $k, $val)", tx,
                [.. bucket, ("$k", key), ("$val", value)]);
    }

    public double? GetAppPreference(string ownerKind, string ownerId, string key) => Locked(() =>
    {
        using var command = Command("SELECT value FROM app_preferences WHERE owner_kind = $ok AND owner_id = $oi AND key = $k", null,
            ("$ok", ownerKind), ("$oi", ownerId), ("$k", key));
        // ExecuteScalar gives null when no row matches, and any result that is not a double also
        // becomes null instead of throwing.
        return command.ExecuteScalar() is double value ? value : (double?)null;
    });

    /// <summary>
    /// Preferences are keyed by owner and key alone, with no device bucket.
    /// </summary>
    public void SetAppPreference(string ownerKind, string ownerId, string key, double value) => Locked(() =>
        Execute("INSERT OR REPLACE INTO app_preferences (owner_kind, owner_id, key, value) VALUES ($ok, $oi, $k, $val)", null,
            ("$ok", ownerKind), ("$oi", ownerId), ("$k", key), ("$val", value)));

    /// <summary>Moves settings stored under a transport's vendor id to the settings vendor; rows already there win.</summary>
    public void RekeySettingsVendor(int fromVendorId, int toVendorId, int productId) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        foreach (var (table, _, _) in SettingsBucketTables)
        {
            // UPDATE OR IGNORE skips any row whose move would collide with a uniqueness constraint
            // under the target vendor, so the row already there wins; for example, when moving
            // vendor 1 to 2 for product 3, a conflicting vendor-2 row is left as it is.
            Execute($"UPDATE OR IGNORE {table} SET vendor_id = $to WHERE vendor_id = $from AND product_id = $p", tx,
                ("$to", toVendorId), ("$from", fromVendorId), ("$p", productId));
            // Whatever the ignored update left under the old vendor is the losing duplicate, and
            // this delete drops it.
            Execute($"DELETE FROM {table} WHERE vendor_id = $from AND product_id = $p", tx, ("$from", fromVendorId), ("$p", productId));
        }
        // These tables are moved with a plain UPDATE, with no OR IGNORE and no follow-up delete.
        foreach (var table in SettingsBucketSurrogateKeyTables)
            Execute($"UPDATE {table} SET vendor_id = $to WHERE vendor_id = $from AND product_id = $p", tx,
                ("$to", toVendorId), ("$from", fromVendorId), ("$p", productId));
        // Every table moves in one transaction, so a failure leaves all of them under the old
        // vendor.
        tx.Commit();
    });

    // ---- Devices ----

    private const string DeviceColumns = "name, device_type_label, card_type, device_key, image_path, image_scale, battery_level, "
        + "low_battery_announced_band, settings_device_key, connection_icon, vendor_id, product_id, merge_transports, "
        + "settings_vendor_id, settings_product_id";

    /// <summary>
    /// The order must match DeviceColumns and DeviceParameters position for position; adding a
    /// column means changing all three and the reader ordinals in GetDevices.
    /// </summary>
    private static (string, object?)[] DeviceValues(DeviceRecord d) =>
    [
        ("$name", d.Name), ("$label", d.DeviceTypeLabel), ("$card", d.CardType), ("$dk", d.DeviceKey), ("$img", d.ImagePath),
        ("$scale", d.ImageScale), ("$bat", d.BatteryLevel), ("$band", d.LowBatteryAnnouncedBand), ("$sdk", d.SettingsDeviceKey),
        ("$icon", d.ConnectionIcon), ("$v", d.VendorId), ("$p", d.ProductId), ("$merge", d.MergeTransports ? 1 : 0),
        ("$sv", d.SettingsVendorId), ("$sp", d.SettingsProductId),
    ];

    private const string DeviceParameters = "$name, $label, $card, $dk, $img, $scale, $bat, $band, $sdk, $icon, $v, $p, $merge, $sv, $sp";

    /// <summary>
    /// Reader ordinals are DeviceColumns positions plus one because id is selected first: name is
    /// 1, merge_transports is 13 and settings_product_id is 15.
    /// </summary>
    public List<DeviceRecord> GetDevices(string ownerKind, string ownerId) => Locked(() =>
        Query($"SELECT id, {DeviceColumns} FROM devices WHERE owner_kind = $ok AND owner_id = $oi ORDER BY id", r => new DeviceRecord
        {
            Id = r.GetInt32(0), Name = r.GetString(1), DeviceTypeLabel = r.GetString(2), CardType = r.GetString(3),
            DeviceKey = r.GetString(4), ImagePath = r.IsDBNull(5) ? null : r.GetString(5), ImageScale = r.GetDouble(6),
            BatteryLevel = r.IsDBNull(7) ? null : r.GetInt32(7), LowBatteryAnnouncedBand = r.GetInt32(8),
            SettingsDeviceKey = r.GetString(9), ConnectionIcon = r.IsDBNull(10) ? null : r.GetString(10),
            VendorId = r.GetInt32(11), ProductId = r.GetInt32(12), MergeTransports = r.GetInt32(13) != 0,
            SettingsVendorId = r.GetInt32(14), SettingsProductId = r.GetInt32(15),
        }, ("$ok", ownerKind), ("$oi", ownerId)));

    /// <summary>
    /// Stores a device card and returns its id: a record with a positive id updates its row, any
    /// other is inserted. With <paramref name="schedule"/> a new user card is marked for the
    /// cloud device list.
    /// </summary>
    public int AddDevice(string ownerKind, string ownerId, DeviceRecord record, bool schedule)
    {
        // Set inside the lock and read after it, so the sync event is raised only for a real
        // insert and only once the lock is free.
        bool inserted = false;
        var id = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            // A positive id is first tried as an update limited to this owner; if that hits no
            // row, control falls through to inserting a new row with a fresh id, and record.Id is
            // not used.
            if (record.Id > 0 && Execute($"UPDATE devices SET ({DeviceColumns}) = ({DeviceParameters}) WHERE id = $id AND owner_kind = $ok AND owner_id = $oi", tx,
                    [.. DeviceValues(record), ("$id", record.Id), ("$ok", ownerKind), ("$oi", ownerId)]) > 0)
            {
                tx.Commit();
                return record.Id;
            }
            using var command = Command($"INSERT INTO devices (owner_kind, owner_id, {DeviceColumns}) VALUES ($ok, $oi, {DeviceParameters}) RETURNING id", tx,
                [.. DeviceValues(record), ("$ok", ownerKind), ("$oi", ownerId)]);
            // RETURNING id hands back the new row id from the same statement; Convert turns
            // SQLite's integer result into an int.
            var newId = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            // The roster mark goes into the same transaction as the insert, so both commit or
            // neither does; the update path never marks the roster.
            if (schedule && ownerKind == OwnerKindUser) MarkRosterCore(tx, ownerKind, ownerId, record, add: true);
            tx.Commit();
            inserted = true;
            return newId;
        });
        if (inserted && schedule && ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
        return id;
    }

    /// <summary>Deletes a device card; a user card is marked for removal from the cloud device list.</summary>
    public void DeleteDevice(string ownerKind, string ownerId, int id)
    {
        var removed = Locked(() =>
        {
            // Reads only the ids that the roster key needs; if the id is missing or belongs to
            // another owner, the method returns false and nothing is written or raised.
            var record = Query("SELECT vendor_id, product_id, settings_vendor_id, settings_product_id FROM devices WHERE id = $id AND owner_kind = $ok AND owner_id = $oi",
                r => new DeviceRecord { VendorId = r.GetInt32(0), ProductId = r.GetInt32(1), SettingsVendorId = r.GetInt32(2), SettingsProductId = r.GetInt32(3) },
                ("$id", id), ("$ok", ownerKind), ("$oi", ownerId)).FirstOrDefault();
            if (record is null) return false;
            using var tx = _connection.BeginTransaction();
            // The delete filters by id alone; the owner check was already made by the query above.
            Execute("DELETE FROM devices WHERE id = $id", tx, ("$id", id));
            if (ownerKind == OwnerKindUser) MarkRosterCore(tx, ownerKind, ownerId, record, add: false);
            tx.Commit();
            return true;
        });
        if (removed && ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    // The roster mark names the device's settings bucket; a newer add or remove cancels the other.
    private void MarkRosterCore(SqliteTransaction tx, string ownerKind, string ownerId, DeviceRecord record, bool add)
    {
        // Uses the settings vendor and product when both are positive, otherwise the device's own
        // pair; for example, SettingsVendorId 0 with VendorId 4660 and ProductId 22136 gives the
        // key deviceroster.4660:22136.
        var (vendorId, productId) = record.SettingsVendorId > 0 && record.SettingsProductId > 0
            ? (record.SettingsVendorId, record.SettingsProductId)
            : (record.VendorId, record.ProductId);
        var key = string.Create(CultureInfo.InvariantCulture, $"deviceroster.{vendorId}:{productId}");
        // Writing the .add mark and then removing the .remove mark, or the reverse, leaves a
        // single mark per device, tagged with a new value from NextSyncDirtyGeneration.
        SetSyncMetaCore(ownerKind, ownerId, key + (add ? ".add" : ".remove"), NextSyncDirtyGeneration(), tx);
        RemoveSyncMetaCore(ownerKind, ownerId, key + (add ? ".remove" : ".add"), tx);
    }

    /// <summary>Writes the guest session's device cards: the stored set becomes exactly <paramref name="devices"/>.</summary>
    public void Flush(DeviceRecord[] devices) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        using (var session = Command("SELECT session_uuid FROM app_session WHERE id = 1", tx))
        {
            // Without a session row holding a string uuid, the method returns before Commit, and
            // disposing the uncommitted transaction discards it, so nothing changes.
            if (session.ExecuteScalar() is not string sessionId) return;
            // Deleting and then re-inserting makes the guest's stored set exactly the array; row
            // ids are new each time, since DeviceValues carries no id.
            Execute("DELETE FROM devices WHERE owner_kind = $ok AND owner_id = $oi", tx, ("$ok", OwnerKindGuest), ("$oi", sessionId));
            foreach (var record in devices)
                Execute($"INSERT INTO devices (owner_kind, owner_id, {DeviceColumns}) VALUES ($ok, $oi, {DeviceParameters})", tx,
                    [.. DeviceValues(record), ("$ok", OwnerKindGuest), ("$oi", sessionId)]);
        }
        tx.Commit();
    });

    /// <summary>
    /// Changes neither a dirty flag nor a sync mark, and raises no event.
    /// </summary>
    public void SetDeviceLowBatteryAnnouncedBand(string ownerKind, string ownerId, int id, int band) => Locked(() =>
        Execute("UPDATE devices SET low_battery_announced_band = $band WHERE id = $id AND owner_kind = $ok AND owner_id = $oi", null,
            ("$band", band), ("$id", id), ("$ok", ownerKind), ("$oi", ownerId)));

    // ---- Notifications ----

    private const string NotificationColumns = "id, title, subtitle, icon_data, icon_uri, icon_width, icon_height, created_at, type, is_read, server_id, local_rev";

    /// <summary>
    /// Ordinals follow NotificationColumns; created_at is parsed from the stored UTC text into
    /// local time.
    /// </summary>
    private static NotificationRecord ReadNotification(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0), Title = r.GetString(1), Subtitle = r.GetString(2), IconData = r.GetString(3), IconUri = r.GetString(4),
        IconWidth = r.GetDouble(5), IconHeight = r.GetDouble(6), CreatedAt = ParseIso(r.GetString(7)), Type = r.GetString(8),
        IsRead = r.GetInt32(9) != 0, ServerId = r.IsDBNull(10) ? null : r.GetInt64(10), LocalRev = r.GetInt64(11),
    };

    /// <summary>The owner's notifications, newest first.</summary>
    public List<NotificationRecord> GetNotifications(string ownerKind, string ownerId) => Locked(() =>
        Query($"SELECT {NotificationColumns} FROM notifications WHERE owner_kind = $ok AND owner_id = $oi ORDER BY created_at DESC, id DESC",
            ReadNotification, ("$ok", ownerKind), ("$oi", ownerId)));

    /// <summary>Rows the sync still has to push: dirty, oldest first.</summary>
    public List<NotificationRecord> GetDirtyNotifications(string ownerKind, string ownerId) => Locked(() =>
        Query($"SELECT {NotificationColumns} FROM notifications WHERE owner_kind = $ok AND owner_id = $oi AND is_dirty = 1 ORDER BY id",
            ReadNotification, ("$ok", ownerKind), ("$oi", ownerId)));

    /// <summary>Stores a notification and returns its id; with <paramref name="schedule"/> it is marked for sync.</summary>
    public int AddNotification(string ownerKind, string ownerId, NotificationRecord record, bool schedule)
    {
        var id = Locked(() =>
        {
            // New rows start at local_rev 1, and is_dirty is 1 only when schedule is set, so
            // unscheduled inserts never appear in GetDirtyNotifications.
            using var command = Command("""
                INSERT INTO notifications (owner_kind, owner_id, title, subtitle, icon_data, icon_uri, icon_width, icon_height, created_at, type, is_read, server_id, is_dirty, local_rev)
                VALUES ($ok, $oi, $title, $sub, $data, $uri, $w, $h, $at, $type, $read, $sid, $dirty, 1) RETURNING id
                """, null,
                ("$ok", ownerKind), ("$oi", ownerId), ("$title", record.Title), ("$sub", record.Subtitle), ("$data", record.IconData),
                ("$uri", record.IconUri), ("$w", record.IconWidth), ("$h", record.IconHeight), ("$at", Iso(record.CreatedAt)),
                ("$type", record.Type), ("$read", record.IsRead ? 1 : 0), ("$sid", record.ServerId), ("$dirty", schedule ? 1 : 0));
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        });
        // Raised after the lock is released, and only for scheduled user notifications.
        if (schedule && ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
        return id;
    }

    public void SetNotificationRead(int id, bool read, bool schedule)
    {
        var ownerKind = Locked(() =>
        {
            // local_rev always rises, so a ClearNotificationDirty call carrying an older revision
            // no longer matches; MAX keeps a pending dirty flag when schedule is false instead of
            // clearing it.
            using var command = Command("""
                UPDATE notifications SET is_read = $read, local_rev = local_rev + 1, is_dirty = MAX(is_dirty, $dirty)
                WHERE id = $id RETURNING owner_kind
                """, null, ("$read", read ? 1 : 0), ("$dirty", schedule ? 1 : 0), ("$id", id));
            // RETURNING owner_kind gives null when no row has the id, and then no event is raised.
            return command.ExecuteScalar() as string;
        });
        if (schedule && ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    /// <summary>
    /// Deletes one notification. A user row the server knows leaves a tombstone unless
    /// <paramref name="recordTombstone"/> is false; with <paramref name="schedule"/> the sync is told.
    /// </summary>
    public void DeleteNotification(int id, bool schedule = false, bool recordTombstone = true)
    {
        var tombstoned = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            // The tombstone is built from the notification row itself, so it has to run before the
            // delete; it matches only user rows that have a server_id. Its row count of 0 or 1
            // becomes the result, and a false recordTombstone skips the insert entirely.
            var written = recordTombstone && Execute("""
                INSERT OR REPLACE INTO sync_tombstones (owner_kind, owner_id, kind, uid, vendor_id, product_id, server_updated_at)
                SELECT owner_kind, owner_id, $kind, CAST(server_id AS TEXT), 0, 0, NULL
                FROM notifications WHERE id = $id AND owner_kind = $uk AND server_id IS NOT NULL
                """, tx, ("$kind", TombstoneKindNotification), ("$id", id), ("$uk", OwnerKindUser)) > 0;
            Execute("DELETE FROM notifications WHERE id = $id", tx, ("$id", id));
            tx.Commit();
            return written;
        });
        // Without a tombstone, the deletion produces no sync event.
        if (schedule && tombstoned) RaiseSyncRelevantDataChanged();
    }

    public void SetAllNotificationsRead(string ownerKind, string ownerId)
    {
        // Only rows that are still unread are updated and get a new revision; no per-row dirty
        // flag is set, and the bulk action is instead recorded through MarkSyncDirty after the
        // lock is released.
        Locked(() => Execute("UPDATE notifications SET is_read = 1, local_rev = local_rev + 1 WHERE owner_kind = $ok AND owner_id = $oi AND is_read = 0",
            null, ("$ok", ownerKind), ("$oi", ownerId)));
        MarkSyncDirty(ownerKind, ownerId, "notifications.read_all");
    }

    public void DeleteAllNotifications(string ownerKind, string ownerId)
    {
        Locked(() => Execute("DELETE FROM notifications WHERE owner_kind = $ok AND owner_id = $oi", null, ("$ok", ownerKind), ("$oi", ownerId)));
        // Rows are removed without tombstones; only the notifications.delete_all mark is recorded,
        // through MarkSyncDirty.
        MarkSyncDirty(ownerKind, ownerId, "notifications.delete_all");
    }

    /// <summary>Clears the dirty flag only while the row is still at the revision the sync read.</summary>
    public void ClearNotificationDirty(int id, long localRev) => Locked(() =>
        Execute("UPDATE notifications SET is_dirty = 0 WHERE id = $id AND local_rev = $rev", null, ("$id", id), ("$rev", localRev)));

    /// <summary>False when the row is gone, so the server copy has no local row to attach to.</summary>
    public bool SetNotificationServerId(int id, long serverId) => Locked(() =>
        Execute("UPDATE notifications SET server_id = $sid WHERE id = $id", null, ("$sid", serverId), ("$id", id)) > 0);

    /// <summary>
    /// The uid is the server id written as invariant digits, the same text that CAST(server_id AS
    /// TEXT) produces in DeleteNotification, so both paths write the same tombstone key.
    /// </summary>
    public void WriteNotificationTombstone(string ownerKind, string ownerId, long serverId) => Locked(() =>
        Execute("INSERT OR REPLACE INTO sync_tombstones (owner_kind, owner_id, kind, uid, vendor_id, product_id, server_updated_at) VALUES ($ok, $oi, $kind, $uid, 0, 0, NULL)",
            null, ("$ok", ownerKind), ("$oi", ownerId), ("$kind", TombstoneKindNotification),
            ("$uid", serverId.ToString(CultureInfo.InvariantCulture))));

    // ---- Macros ----

    /// <summary>The owner's macros for one device, with their events.</summary>
    public List<MacroRecord> GetMacros(string ownerKind, string ownerId, int vendorId, int productId) => Locked(() =>
    {
        // Filtered by owner and device. Each macro's events come from a further query per macro,
        // which works because Query has already closed its reader.
        var macros = Query("SELECT id, name, repeat_count, repeat_mode, uid, server_updated_at, is_dirty, local_rev FROM macros WHERE owner_kind = $ok AND owner_id = $oi AND vendor_id = $v AND product_id = $p ORDER BY id",
            r => new MacroRecord
            {
                Id = r.GetInt32(0), Name = r.GetString(1), RepeatCount = r.GetInt32(2), Mode = (MacroRepeatMode)r.GetInt32(3), Uid = r.GetString(4),
                ServerUpdatedAt = r.IsDBNull(5) ? null : r.GetString(5), IsDirty = r.GetInt32(6) != 0, LocalRev = r.GetInt64(7),
            }, ("$ok", ownerKind), ("$oi", ownerId), ("$v", vendorId), ("$p", productId));
        // Events are read in ordinal order, which is the list index SaveMacro stored; key codes
        // are narrowed back to byte.
        foreach (var macro in macros)
            macro.Events = Query("SELECT key_code, is_press, delay_ms FROM macro_events WHERE macro_id = $id ORDER BY ordinal",
                r => new MacroEventRecord { KeyCode = (byte)r.GetInt32(0), IsPress = r.GetInt32(1) != 0, DelayMs = r.GetInt32(2) }, ("$id", macro.Id));
        return macros;
    });

    /// <summary>
    /// A non-empty uid is kept, so copies that already carry a uid keep it, and only records
    /// without one get a new Guid.
    /// </summary>
    private static string NewUidUnlessGiven(string uid) => uid.Length > 0 ? uid : Guid.NewGuid().ToString();

    /// <summary>
    /// Saves a macro and its events and returns its id. A new macro (Id of zero or less) gets a
    /// fresh uid unless it carries one; an existing one keeps its uid. A record without a server
    /// timestamp is a local edit and is marked dirty; one with it (a pulled copy) is stored clean.
    /// </summary>
    public int SaveMacro(string ownerKind, string ownerId, int vendorId, int productId, MacroRecord macro)
    {
        var id = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            (string, object?)[] values = [("$name", macro.Name), ("$count", macro.RepeatCount), ("$mode", (int)macro.Mode), ("$id", macro.Id), ("$at", macro.ServerUpdatedAt)];
            // An Id of zero or less goes straight to the insert. Otherwise the update runs, and if
            // it matches no row the insert runs and macro.Id is overwritten. In the update,
            // COALESCE keeps the stored server timestamp for a local edit, and is_dirty = $at IS
            // NULL gives 1 for a local edit and 0 for a record that carries a timestamp.
            if (macro.Id <= 0 || Execute("UPDATE macros SET name = $name, repeat_count = $count, repeat_mode = $mode, server_updated_at = COALESCE($at, server_updated_at), is_dirty = $at IS NULL, local_rev = local_rev + 1 WHERE id = $id", tx, values) == 0)
            {
                using var insert = Command("""
                    INSERT INTO macros (owner_kind, owner_id, uid, name, repeat_count, repeat_mode, vendor_id, product_id, server_updated_at, is_dirty, local_rev)
                    VALUES ($ok, $oi, $uid, $name, $count, $mode, $v, $p, $at, $at IS NULL, 1) RETURNING id
                    """, tx, [.. values, ("$ok", ownerKind), ("$oi", ownerId), ("$uid", NewUidUnlessGiven(macro.Uid)), ("$v", vendorId), ("$p", productId)]);
                // The caller's object receives the new id, which the event rows below need.
                macro.Id = Convert.ToInt32(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            // Events are replaced wholesale: every old row goes, and each list entry is written
            // with its index as ordinal, so three events get ordinals 0, 1 and 2.
            Execute("DELETE FROM macro_events WHERE macro_id = $id", tx, ("$id", macro.Id));
            for (var i = 0; i < macro.Events.Count; i++)
                Execute("INSERT INTO macro_events (macro_id, ordinal, key_code, is_press, delay_ms) VALUES ($id, $ord, $key, $press, $delay)", tx,
                    ("$id", macro.Id), ("$ord", i), ("$key", (int)macro.Events[i].KeyCode), ("$press", macro.Events[i].IsPress ? 1 : 0), ("$delay", macro.Events[i].DelayMs));
            tx.Commit();
            return macro.Id;
        });
        // Only local edits of user macros raise the event, and only once the lock is free.
        if (ownerKind == OwnerKindUser && macro.ServerUpdatedAt is null) RaiseSyncRelevantDataChanged();
        return id;
    }

    /// <summary>
    /// Shared rename for tables that have name, is_dirty and local_rev columns; a rename always
    /// counts as a local edit, so it sets is_dirty.
    /// </summary>
    private void RenameCore(string table, int id, string name)
    {
        var ownerKind = Locked(() =>
        {
            using var command = Command($"UPDATE {table} SET name = $name, is_dirty = 1, local_rev = local_rev + 1 WHERE id = $id RETURNING owner_kind", null,
                ("$name", name), ("$id", id));
            // Null when no row matched, which suppresses the event.
            return command.ExecuteScalar() as string;
        });
        if (ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    /// <summary>Deletes the macro's events and row; the caller holds the lock and the transaction.</summary>
    private void DeleteMacroCore(SqliteTransaction transaction, int id)
    {
        // Events go first, in the caller's transaction, so both deletes commit together.
        Execute("DELETE FROM macro_events WHERE macro_id = $id", transaction, ("$id", id));
        Execute("DELETE FROM macros WHERE id = $id", transaction, ("$id", id));
    }

    /// <summary>
    /// Only the timestamp changes; is_dirty and local_rev are left as they were.
    /// </summary>
    public void SetMacroServerUpdatedAt(int id, string serverUpdatedAt) => Locked(() =>
        Execute("UPDATE macros SET server_updated_at = $at WHERE id = $id", null, ("$at", serverUpdatedAt), ("$id", id)));

    // ---- Presets ----

    /// <summary>
    /// Saves a preset row and returns its id, with uid, server timestamp and dirty flag handled as in
    /// <see cref="SaveMacro"/>. A default preset clears the flag on the device's other presets.
    /// </summary>
    public int SavePreset(string ownerKind, string ownerId, int vendorId, int productId, PresetRecord preset)
    {
        var id = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            (string, object?)[] values = [("$name", preset.Name), ("$desc", preset.Description), ("$def", preset.IsDefault ? 1 : 0), ("$id", preset.Id), ("$at", preset.ServerUpdatedAt)];
            // Same update-or-insert path as SaveMacro, with description and is_default in place of
            // the repeat fields.
            if (preset.Id <= 0 || Execute("UPDATE presets SET name = $name, description = $desc, is_default = $def, server_updated_at = COALESCE($at, server_updated_at), is_dirty = $at IS NULL, local_rev = local_rev + 1 WHERE id = $id", tx, values) == 0)
            {
                using var insert = Command("""
                    INSERT INTO presets (owner_kind, owner_id, uid, name, description, is_default, vendor_id, product_id, server_updated_at, is_dirty, local_rev)
                    VALUES ($ok, $oi, $uid, $name, $desc, $def, $v, $p, $at, $at IS NULL, 1) RETURNING id
                    """, tx, [.. values, ("$ok", ownerKind), ("$oi", ownerId), ("$uid", NewUidUnlessGiven(preset.Uid)), ("$v", vendorId), ("$p", productId)]);
                preset.Id = Convert.ToInt32(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            // Runs on both the update and the insert path, once preset.Id is final, so after
            // commit this preset is the device's only default.
            if (preset.IsDefault) ClearOtherDefaultsCore(tx, preset.Id);
            tx.Commit();
            return preset.Id;
        });
        if (ownerKind == OwnerKindUser && preset.ServerUpdatedAt is null) RaiseSyncRelevantDataChanged();
        return id;
    }

    public void RenamePreset(int id, string name) => RenameCore("presets", id, name);

    /// <summary>Makes the preset its device's default; the others lose the flag.</summary>
    public void SetDefaultPreset(int id)
    {
        var ownerKind = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            // Because the filter requires is_default = 0, an already-default preset updates
            // nothing here, so kind is null and no event is raised, while the call below still
            // clears other defaults.
            using var command = Command("UPDATE presets SET is_default = 1, is_dirty = 1, local_rev = local_rev + 1 WHERE id = $id AND is_default = 0 RETURNING owner_kind", tx, ("$id", id));
            var kind = command.ExecuteScalar() as string;
            ClearOtherDefaultsCore(tx, id);
            tx.Commit();
            return kind;
        });
        if (ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    /// <summary>
    /// The subquery finds the preset's owner and device, and every other default in that same group
    /// is cleared, marked dirty and given a new revision so the change syncs as well. If the id has
    /// no row, the subquery yields NULLs and nothing matches.
    /// </summary>
    private void ClearOtherDefaultsCore(SqliteTransaction tx, int id) => Execute("""
        UPDATE presets SET is_default = 0, is_dirty = 1, local_rev = local_rev + 1
        WHERE is_default = 1 AND id <> $id AND (owner_kind, owner_id, vendor_id, product_id) =
            (SELECT owner_kind, owner_id, vendor_id, product_id FROM presets WHERE id = $id)
        """, tx, ("$id", id));

    /// <summary>
    /// Deletes a preset with its snapshot and the applied-preset rows that name it. A synced user
    /// preset leaves a tombstone in the same transaction.
    /// </summary>
    public void DeletePreset(int id)
    {
        var tombstoned = Locked(() =>
        {
            using var tx = _connection.BeginTransaction();
            // The tombstone is written before the preset row is deleted, in the same transaction,
            // and its result decides whether an event follows.
            var written = WriteTombstoneCore(tx, "presets", TombstoneKindPreset, id);
            // Snapshot rows and applied-preset rows are removed before the preset itself, so no
            // remaining row names the deleted id.
            DeletePresetSnapshotCore(tx, id);
            Execute("DELETE FROM device_applied_preset WHERE preset_id = $id", tx, ("$id", id));
            Execute("DELETE FROM presets WHERE id = $id", tx, ("$id", id));
            tx.Commit();
            return written;
        });
        if (tombstoned) RaiseSyncRelevantDataChanged();
    }

    public void SetPresetServerUpdatedAt(int id, string serverUpdatedAt) => Locked(() =>
        Execute("UPDATE presets SET server_updated_at = $at WHERE id = $id", null, ("$at", serverUpdatedAt), ("$id", id)));

    /// <summary>
    /// Yields, for each settings bucket table that has a preset counterpart, the bucket table, the
    /// preset table and the shared column list used for copying in both directions.
    /// </summary>
    private IEnumerable<(string BucketTable, string PresetTable, string Columns)> SnapshotTables() =>
        SettingsBucketTables.Where(t => PresetTableOf(t.Table) is not null)
            .Select(t => (t.Table, PresetTableOf(t.Table)!, string.Join(", ", ColumnList(t.KeyColumn, t.Fields))));

    private void DeletePresetSnapshotCore(SqliteTransaction tx, int presetId)
    {
        foreach (var (_, presetTable, _) in SnapshotTables())
            Execute($"DELETE FROM {presetTable} WHERE preset_id = $id", tx, ("$id", presetId));
    }

    /// <summary>Drops every snapshot row of the preset, before a pulled configuration is written.</summary>
    public void ClearPresetSnapshot(int presetId) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        DeletePresetSnapshotCore(tx, presetId);
        tx.Commit();
    });

    /// <summary>Replaces the preset's snapshot with the device's current settings and marks the preset dirty.</summary>
    public void CapturePresetSnapshot(int presetId, string ownerKind, string ownerId, int vendorId, int productId, string deviceKey)
    {
        Locked(() =>
        {
            var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
            using var tx = _connection.BeginTransaction();
            // Old snapshot rows are cleared first, so a table in which the device has no rows also
            // ends up empty in the snapshot.
            DeletePresetSnapshotCore(tx, presetId);
            // Each bucket table's rows for this device are copied into its preset table with
            // preset_id added; only the shared columns are copied, so the bucket key columns are
            // left behind.
            foreach (var (bucketTable, presetTable, columns) in SnapshotTables())
                Execute($"INSERT INTO {presetTable} (preset_id, {columns}) SELECT $id, {columns} FROM {bucketTable} WHERE {BucketWhere}", tx,
                    [.. bucket, ("$id", presetId)]);
            // The preset is marked dirty whatever the owner kind; only the event is limited to
            // user owners.
            Execute("UPDATE presets SET is_dirty = 1, local_rev = local_rev + 1 WHERE id = $id", tx, ("$id", presetId));
            tx.Commit();
        });
        if (ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    /// <summary>
    /// Applies a preset to one device: its snapshot replaces the device's settings and the preset is
    /// recorded as applied. A user's device state is marked for sync.
    /// </summary>
    public void SetAppliedPreset(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey, int presetId)
    {
        Locked(() =>
        {
            var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
            using var tx = _connection.BeginTransaction();
            // For each snapshot table, the device's rows are deleted and the preset's rows are
            // copied in under this bucket's key, so a table with no snapshot rows leaves the
            // device with none there.
            foreach (var (bucketTable, presetTable, columns) in SnapshotTables())
            {
                Execute($"DELETE FROM {bucketTable} WHERE {BucketWhere}", tx, bucket);
                Execute($"INSERT INTO {bucketTable} ({BucketKey}, {columns}) SELECT $ok, $oi, $v, $p, $dk, {columns} FROM {presetTable} WHERE preset_id = $id", tx,
                    [.. bucket, ("$id", presetId)]);
            }
            // INSERT OR REPLACE records presetId for this bucket, so applying another preset later
            // replaces the recorded id.
            Execute($"INSERT OR REPLACE INTO device_applied_preset ({BucketKey}, preset_id) VALUES ($ok, $oi, $v, $p, $dk, $id)", tx, [.. bucket, ("$id", presetId)]);
            // The device-state mark is written in the same transaction and is keyed by vendor and
            // product only.
            if (ownerKind == OwnerKindUser)
                SetSyncMetaCore(ownerKind, ownerId, SyncMetaDeviceStateDirty(vendorId, productId), NextSyncDirtyGeneration(), tx);
            tx.Commit();
        });
        if (ownerKind == OwnerKindUser) RaiseSyncRelevantDataChanged();
    }

    /// <summary>The applied preset of each unit (device key) in the owner's bucket.</summary>
    public List<(string DeviceKey, int PresetId)> GetAppliedPresets(string ownerKind, string ownerId, int vendorId, int productId) => Locked(() =>
        Query("SELECT device_key, preset_id FROM device_applied_preset WHERE owner_kind = $ok AND owner_id = $oi AND vendor_id = $v AND product_id = $p ORDER BY device_key",
            r => (r.GetString(0), r.GetInt32(1)), ("$ok", ownerKind), ("$oi", ownerId), ("$v", vendorId), ("$p", productId)));

    // ---- Preset snapshot reads ----

    public RgbStateRecord? GetPresetRgbState(int presetId) => Locked(() =>
    {
        var state = Query("SELECT is_enabled, selected_effect FROM preset_rgb WHERE preset_id = $id",
            r => new RgbStateRecord { IsEnabled = r.GetInt32(0) != 0, SelectedEffect = r.GetString(1) }, ("$id", presetId)).FirstOrDefault();
        var effects = Query("SELECT effect_key, hex, brightness, speed, is_rainbow FROM preset_rgb_effect WHERE preset_id = $id ORDER BY rowid",
            ReadEffect, ("$id", presetId));
        // The main row and effect rows are each enough alone: a snapshot with only effects gets a
        // default RgbStateRecord, whereas GetRgbState needs the main row.
        if (state is null && effects.Count == 0) return null;
        state ??= new RgbStateRecord();
        state.Effects = effects;
        return state;
    });

    public Dictionary<string, double> GetPresetSettings(int presetId) => Locked(() =>
        Query("SELECT key, value FROM preset_settings WHERE preset_id = $id", r => (Key: r.GetString(0), Value: r.GetDouble(1)), ("$id", presetId))
            .ToDictionary(x => x.Key, x => x.Value));

    public List<ActuationRecord> GetPresetActuation(int presetId) => Locked(() =>
        Query("SELECT slot, press_centi_mm, release_centi_mm, rapid_trigger, quick_press_centi_mm, quick_release_centi_mm FROM preset_actuation WHERE preset_id = $id ORDER BY slot",
            r => new ActuationRecord(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3) != 0, r.GetInt32(4), r.GetInt32(5)), ("$id", presetId)));

    public List<ExtendedKeyRecord> GetPresetExtendedKeys(int presetId) => Locked(() =>
        Query("SELECT mode, slot1, slot2, priority, time_ms, hold_type, hold_code1, hold_code2, tap_type, tap_code1, tap_code2 FROM preset_extended_keys WHERE preset_id = $id ORDER BY slot1",
            r => new ExtendedKeyRecord(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4),
                new ExtendedKeyCodeRecord(r.GetInt32(5), r.GetInt32(6), r.GetInt32(7)),
                new ExtendedKeyCodeRecord(r.GetInt32(8), r.GetInt32(9), r.GetInt32(10))), ("$id", presetId)));

    /// <summary>
    /// Columns are read as int and narrowed to byte, mirroring the int widening in
    /// InsertPresetKeyBindings.
    /// </summary>
    public List<(byte PhysScancode, byte TypeByte, byte Bitmask, byte TargetCode)> GetPresetKeyBindings(int presetId) => Locked(() =>
        Query("SELECT phys_scancode, type_byte, bitmask, target_code FROM preset_key_bindings WHERE preset_id = $id ORDER BY phys_scancode",
            r => ((byte)r.GetInt32(0), (byte)r.GetInt32(1), (byte)r.GetInt32(2), (byte)r.GetInt32(3)), ("$id", presetId)));

    /// <summary>
    /// A NULL macro_id becomes a null MacroId, so button rows without a macro still load.
    /// </summary>
    public List<(int Button, int Action, int? MacroId)> GetPresetButtonBindings(int presetId) => Locked(() =>
        Query("SELECT button, action, macro_id FROM preset_button_bindings WHERE preset_id = $id ORDER BY button",
            r => (r.GetInt32(0), r.GetInt32(1), r.IsDBNull(2) ? (int?)null : r.GetInt32(2)), ("$id", presetId)));

    public List<(int MatrixIndex, int? MacroId)> GetPresetKeyMacroBindings(int presetId) => Locked(() =>
        Query("SELECT matrix_index, macro_id FROM preset_key_macro_bindings WHERE preset_id = $id ORDER BY matrix_index",
            r => (r.GetInt32(0), r.IsDBNull(1) ? (int?)null : r.GetInt32(1)), ("$id", presetId)));

    // ---- Preset snapshot writes (the pulled configuration) ----

    public void InsertPresetRgbState(int presetId, bool isEnabled, string selectedEffect, List<RgbEffectRecord> effects) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        // Rows are added, or replaced on conflict, but nothing is deleted here;
        // ClearPresetSnapshot is what removes old rows before a pulled configuration is written.
        Execute("INSERT OR REPLACE INTO preset_rgb (preset_id, is_enabled, selected_effect) VALUES ($id, $en, $sel)", tx,
            ("$id", presetId), ("$en", isEnabled ? 1 : 0), ("$sel", selectedEffect));
        foreach (var e in effects)
            Execute("INSERT OR REPLACE INTO preset_rgb_effect (preset_id, effect_key, hex, brightness, speed, is_rainbow) VALUES ($id, $k, $hex, $b, $s, $r)", tx,
                ("$id", presetId), ("$k", e.EffectKey), ("$hex", e.Hex), ("$b", e.Brightness), ("$s", e.Speed), ("$r", e.IsRainbow ? 1 : 0));
        tx.Commit();
    });

    /// <summary>
    /// Each tuple is flattened to an object array whose order matches $a, $b in the SQL.
    /// </summary>
    public void InsertPresetSettings(int presetId, List<(string Key, double Value)> values) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_settings (preset_id, key, value) VALUES ($id, $a, $b)", presetId,
            values.Select(v => new object?[] { v.Key, v.Value }));

    public void InsertPresetActuation(int presetId, List<ActuationRecord> records) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_actuation (preset_id, slot, press_centi_mm, release_centi_mm, rapid_trigger, quick_press_centi_mm, quick_release_centi_mm) VALUES ($id, $a, $b, $c, $d, $e, $f)",
            presetId, records.Select(a => new object?[] { a.Slot, a.PressCentiMm, a.ReleaseCentiMm, a.RapidTrigger ? 1 : 0, a.QuickPressCentiMm, a.QuickReleaseCentiMm }));

    public void InsertPresetExtendedKeys(int presetId, List<ExtendedKeyRecord> records) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_extended_keys (preset_id, slot1, mode, slot2, priority, time_ms, hold_type, hold_code1, hold_code2, tap_type, tap_code1, tap_code2) VALUES ($id, $a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k)",
            presetId, records.Select(k => new object?[] { k.Slot1, k.Mode, k.Slot2, k.Priority, k.TimeMs, k.HoldKey.TypeByte, k.HoldKey.Code1, k.HoldKey.Code2, k.TapKey.TypeByte, k.TapKey.Code1, k.TapKey.Code2 }));

    /// <summary>
    /// Bytes are widened to int before binding.
    /// </summary>
    public void InsertPresetKeyBindings(int presetId, List<(byte PhysScancode, byte TypeByte, byte Bitmask, byte TargetCode)> records) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_key_bindings (preset_id, phys_scancode, type_byte, bitmask, target_code) VALUES ($id, $a, $b, $c, $d)",
            presetId, records.Select(k => new object?[] { (int)k.PhysScancode, (int)k.TypeByte, (int)k.Bitmask, (int)k.TargetCode }));

    public void InsertPresetButtonBindings(int presetId, List<(int Button, int Action, int? MacroId)> records) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_button_bindings (preset_id, button, action, macro_id) VALUES ($id, $a, $b, $c)",
            presetId, records.Select(b => new object?[] { b.Button, b.Action, b.MacroId }));

    public void InsertPresetKeyMacroBindings(int presetId, List<(int MatrixIndex, int MacroId)> records) =>
        InsertPresetRows("INSERT OR REPLACE INTO preset_key_macro_bindings (preset_id, matrix_index, macro_id) VALUES ($id, $a, $b)",
            presetId, records.Select(k => new object?[] { k.MatrixIndex, k.MacroId }));

    // Binds each row's values to $a, $b, ... in order, in one transaction.
    private void InsertPresetRows(string sql, int presetId, IEnumerable<object?[]> rows) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        // Placeholder names come from the value's index: value 0 binds $a and value 1 binds $b, so
        // an 11-value extended-key row uses $a through $k, and the SQL must name them in that
        // order.
        foreach (var row in rows)
            Execute(sql, tx, [("$id", presetId), .. row.Select((value, i) => ("$" + (char)('a' + i), value))]);
        // Each Insert* call commits as its own transaction, so a failed row discards only that
        // call's rows.
        tx.Commit();
    });
}
