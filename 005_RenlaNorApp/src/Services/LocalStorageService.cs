/*
 * Stores and reads the local SQLite data behind account sync, the app session row and guest data
 * cleanup. Every public method calls AcquireLock, works on the shared _connection and releases
 * _lock in a finally block, so calls are serialized. Change notifications through
 * RaiseSyncRelevantDataChanged are raised only after the lock is released. Dirty macros and
 * presets are read together with their local_rev, and that rev is later passed to the Clear*Dirty
 * methods. Deleting a synced macro first copies its identity into sync_tombstones in the same
 * transaction, and the sync side then lists and removes those tombstones. sync_meta is a per-owner
 * key/value table, and generation counters written into it mark pending sync work.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using RenlaNor.App.Models;
using RenlaNor.Common;
using RenlaNor.GrpcDependencies.Device;
using Serilog;

namespace RenlaNor.App.Services;

public sealed partial class LocalStorageService : IDisposable
{
    /// <summary>
    /// Builds a uid-to-local-id index of one owner's macros. The indexer overwrites, so if two rows
    /// share a uid the one read last wins, and the query sets no order.
    /// </summary>
    public Dictionary<string, int> GetMacroIdsByUid(string ownerKind, string ownerId)
    {
        // The lock is taken before the try, so the finally only releases a lock that was actually
        // acquired.
        AcquireLock();
        try
        {
            var result = new Dictionary<string, int>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT uid, id FROM macros WHERE owner_kind = $ok AND owner_id = $oi";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[reader.GetString(0)] = reader.GetInt32(1);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes a macro and records a tombstone in one transaction. If DeleteMacroCore throws, the
    /// transaction is disposed without Commit and rolls back, so the tombstone is not left behind
    /// either.
    /// </summary>
    public void DeleteMacro(int id)
    {
        AcquireLock();
        bool tombstoned;
        try
        {
            using var tx = _connection.BeginTransaction();
            // The tombstone must be written before the delete, because WriteTombstoneCore copies
            // its columns from the row that is about to be removed.
            tombstoned = WriteTombstoneCore(tx, "macros", TombstoneKindMacro, id);
            DeleteMacroCore(tx, id);
            tx.Commit();
        }
        finally
        {
            _lock.Release();
        }

        // Sync is signalled only when a tombstone was written, which means the macro was
        // user-owned and already known to the server. The signal is raised after the lock is
        // released, so handlers can call back into this service.
        if (tombstoned) RaiseSyncRelevantDataChanged();
    }

    /// <summary>
    /// Copies owner, uid, device ids and server timestamp from one row of the given table into
    /// sync_tombstones. Only user-owned rows with a non-empty uid and a non-null server_updated_at
    /// qualify, and the method returns true when a tombstone row was written. The table name is
    /// spliced into the SQL text because SQLite parameters cannot name a table, while the values
    /// are bound.
    /// </summary>
    private bool WriteTombstoneCore(SqliteTransaction transaction, string table, string kind, int rowId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR REPLACE means an existing tombstone that clashes on a unique key is replaced
        // rather than causing an error.
        command.CommandText = $"""
            INSERT OR REPLACE INTO sync_tombstones (owner_kind, owner_id, kind, uid, vendor_id, product_id, server_updated_at)
            SELECT owner_kind, owner_id, $kind, uid, vendor_id, product_id, server_updated_at
            FROM {table}
            WHERE id = $id AND owner_kind = $uk AND uid <> '' AND server_updated_at IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$id", rowId);
        command.Parameters.AddWithValue("$uk", OwnerKindUser);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns the owner's macros that are dirty or have never reached the server
    /// (server_updated_at NULL), each with its events and device vendor/product ids. Two queries
    /// run under one lock hold: the first loads the macros, and the second streams their events
    /// into the matching record through byId.
    /// </summary>
    public List<(MacroRecord Macro, int VendorId, int ProductId)> GetDirtyMacros(string ownerKind, string ownerId)
    {
        AcquireLock();
        try
        {
            var result = new List<(MacroRecord, int, int)>();
            var byId = new Dictionary<int, MacroRecord>();

            using (var command = _connection.CreateCommand())
            {
                // local_rev is read here so the caller can later pass it to ClearMacroDirty and
                // only clear the flag if nothing changed in between.
                command.CommandText = "SELECT id, name, repeat_count, repeat_mode, uid, server_updated_at, vendor_id, product_id, is_dirty, local_rev FROM macros WHERE owner_kind = $ok AND owner_id = $oi AND (is_dirty = 1 OR server_updated_at IS NULL) ORDER BY id";
                command.Parameters.AddWithValue("$ok", ownerKind);
                command.Parameters.AddWithValue("$oi", ownerId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var macro = new MacroRecord
                    {
                        Id = reader.GetInt32(0),
                        Name = reader.GetString(1),
                        RepeatCount = reader.GetInt32(2),
                        Mode = (MacroRepeatMode)reader.GetInt32(3),
                        Uid = reader.GetString(4),
                        ServerUpdatedAt = reader.IsDBNull(5) ? null : reader.GetString(5),
                        IsDirty = reader.GetInt32(8) != 0,
                        LocalRev = reader.GetInt64(9)
                    };
                    byId[macro.Id] = macro;
                    result.Add((macro, reader.GetInt32(6), reader.GetInt32(7)));
                }
            }

            // With no dirty macros the event query is skipped entirely.
            if (result.Count == 0) return result;

            using (var command = _connection.CreateCommand())
            {
                // The join repeats the first query's owner and dirty filter, so only events of the
                // macros already loaded are read. Ordering by macro_id and then ordinal puts each
                // macro's events in playback order.
                command.CommandText = "SELECT e.macro_id, e.key_code, e.is_press, e.delay_ms FROM macro_events e JOIN macros m ON m.id = e.macro_id WHERE m.owner_kind = $ok AND m.owner_id = $oi AND (m.is_dirty = 1 OR m.server_updated_at IS NULL) ORDER BY e.macro_id, e.ordinal";
                command.Parameters.AddWithValue("$ok", ownerKind);
                command.Parameters.AddWithValue("$oi", ownerId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Events whose macro_id is not in byId are ignored. The stored key code is
                    // narrowed to a byte.
                    if (byId.TryGetValue(reader.GetInt32(0), out var m))
                        m.Events.Add(new MacroEventRecord
                        {
                            KeyCode = (byte)reader.GetInt32(1),
                            IsPress = reader.GetInt32(2) != 0,
                            DelayMs = reader.GetInt32(3)
                        });
                }
            }

            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the owner's presets that are dirty or never synced, with their vendor/product ids.
    /// The filter matches GetDirtyMacros, but no child snapshot rows are loaded here, and
    /// OwnerKind/OwnerId are filled from the arguments rather than read from columns.
    /// </summary>
    public List<(PresetRecord Preset, int VendorId, int ProductId)> GetDirtyPresets(string ownerKind, string ownerId)
    {
        AcquireLock();
        try
        {
            var result = new List<(PresetRecord, int, int)>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT id, name, description, is_default, uid, server_updated_at, vendor_id, product_id, is_dirty, local_rev FROM presets WHERE owner_kind = $ok AND owner_id = $oi AND (is_dirty = 1 OR server_updated_at IS NULL) ORDER BY id";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add((new PresetRecord
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Description = reader.GetString(2),
                    IsDefault = reader.GetInt32(3) != 0,
                    Uid = reader.GetString(4),
                    ServerUpdatedAt = reader.IsDBNull(5) ? null : reader.GetString(5),
                    OwnerKind = ownerKind, OwnerId = ownerId,
                    IsDirty = reader.GetInt32(8) != 0,
                    LocalRev = reader.GetInt64(9)
                }, reader.GetInt32(6), reader.GetInt32(7)));
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    // Clears IsDirty on a record ONLY while its local_rev still matches the one
    // read at dispatch start. If an edit lands mid-sync, local_rev advances and
    // this UPDATE matches no row — the record stays dirty.
    public void ClearMacroDirty(int macroId, long localRev)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE macros SET is_dirty = 0 WHERE id = $id AND local_rev = $rev";
            command.Parameters.AddWithValue("$id", macroId);
            command.Parameters.AddWithValue("$rev", localRev);
            // The affected-row count is ignored, and zero rows is an expected result. For example,
            // a macro read at rev 5 and edited to rev 6 during sync is cleared with 5, nothing
            // matches, and it is pushed again next time.
            command.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Uses the same local_rev check as ClearMacroDirty. A preset edited after it was read, or
    /// deleted since, keeps its dirty state because the UPDATE matches no row.
    /// </summary>
    public void ClearPresetDirty(int presetId, long localRev)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE presets SET is_dirty = 0 WHERE id = $id AND local_rev = $rev";
            command.Parameters.AddWithValue("$id", presetId);
            command.Parameters.AddWithValue("$rev", localRev);
            command.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lists one owner's tombstones of one kind, ordered by uid so repeated reads come back in a
    /// stable order. server_updated_at is returned as null when the column is NULL.
    /// </summary>
    public List<(string Uid, int VendorId, int ProductId, string? ServerUpdatedAt)> GetSyncTombstones(string ownerKind, string ownerId, string kind)
    {
        AcquireLock();
        try
        {
            var result = new List<(string, int, int, string?)>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT uid, vendor_id, product_id, server_updated_at FROM sync_tombstones WHERE owner_kind = $ok AND owner_id = $oi AND kind = $k ORDER BY uid";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", kind);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The query returns a single 1 when a matching tombstone exists. ExecuteScalar yields null
    /// when no row matches, so the result is false in that case.
    /// </summary>
    public bool ExistsSyncTombstone(string ownerKind, string ownerId, string kind, string uid)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM sync_tombstones WHERE owner_kind = $ok AND owner_id = $oi AND kind = $k AND uid = $u LIMIT 1";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", kind);
            command.Parameters.AddWithValue("$u", uid);
            return command.ExecuteScalar() is not null and not DBNull;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes one tombstone by owner, kind and uid. It does nothing when no row matches.
    /// </summary>
    public void RemoveSyncTombstone(string ownerKind, string ownerId, string kind, string uid)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM sync_tombstones WHERE owner_kind = $ok AND owner_id = $oi AND kind = $k AND uid = $u";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", kind);
            command.Parameters.AddWithValue("$u", uid);
            command.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null both when the key is absent and when the stored value is NULL. Any other value
    /// is cast straight to string.
    /// </summary>
    public string? GetSyncMeta(string ownerKind, string ownerId, string key)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT value FROM sync_meta WHERE owner_kind = $ok AND owner_id = $oi AND key = $k";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", key);
            var v = command.ExecuteScalar();
            return v is null or DBNull ? null : (string)v;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Upserts one sync_meta entry under the lock. It uses the shared core so transactional callers
    /// can perform the same write without taking the lock again.
    /// </summary>
    public void SetSyncMeta(string ownerKind, string ownerId, string key, string value)
    {
        AcquireLock();
        try
        {
            SetSyncMetaCore(ownerKind, ownerId, key, value);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes one sync_meta key without a transaction. It does nothing when the key is absent.
    /// </summary>
    public void RemoveSyncMeta(string ownerKind, string ownerId, string key)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM sync_meta WHERE owner_kind = $ok AND owner_id = $oi AND key = $k";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", key);
            command.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Compare-and-delete: the key is removed only while its stored value still equals value. With
    /// MarkSyncDirty generations, a caller that read "7" and finished its work leaves the marker in
    /// place if a newer mark wrote "8" in the meantime, because the DELETE then matches nothing.
    /// </summary>
    public void RemoveSyncMetaIfValue(string ownerKind, string ownerId, string key, string value)
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM sync_meta WHERE owner_kind = $ok AND owner_id = $oi AND key = $k AND value = $val";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$k", key);
            command.Parameters.AddWithValue("$val", value);
            command.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lists the owner's keys that start with keyPrefix, sorted by key. Because LIKE is used, any %
    /// or _ in the prefix acts as a wildcard, and SQLite's LIKE ignores ASCII case by default.
    /// </summary>
    public List<(string Key, string Value)> GetSyncMetaByPrefix(string ownerKind, string ownerId, string keyPrefix)
    {
        AcquireLock();
        try
        {
            var result = new List<(string Key, string Value)>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT key, value FROM sync_meta WHERE owner_kind = $ok AND owner_id = $oi AND key LIKE $prefix || '%' ORDER BY key";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$prefix", keyPrefix);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add((reader.GetString(0), reader.GetString(1)));
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Writes the generation-bearing Sync marker for the signed-in account.
    /// <paramref name="signal"/> is false when the caller is responsible for
    /// scheduling one debounced sync for a broader durable mutation set.
    /// </summary>
    public void MarkSyncDirty(string ownerKind, string ownerId, string key, bool signal = true)
    {
        if (ownerKind != OwnerKindUser) return; // Guests never sync
        AcquireLock();
        try
        {
            // Each mark stores a fresh generation number instead of a fixed flag, so a later mark
            // is always distinguishable from an earlier one. RemoveSyncMetaIfValue relies on this.
            SetSyncMetaCore(ownerKind, ownerId, key, NextSyncDirtyGeneration());
        }
        finally
        {
            _lock.Release();
        }

        // This is raised outside the lock, and only when the caller has not taken over scheduling
        // the sync itself.
        if (signal) RaiseSyncRelevantDataChanged();
    }

    /// <summary>
    /// Interlocked.Increment gives each concurrent caller a distinct value even though the counter
    /// is shared. Invariant culture keeps the text as plain digits, without group separators.
    /// </summary>
    private string NextSyncDirtyGeneration() =>
        Interlocked.Increment(ref _syncDirtyGeneration).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Upserts on the (owner_kind, owner_id, key) conflict target and overwrites only the value. It
    /// takes no lock, so callers must already hold it, and it joins the given transaction when one
    /// is passed.
    /// </summary>
    private void SetSyncMetaCore(string ownerKind, string ownerId, string key, string value, SqliteTransaction? transaction = null)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT requires a unique constraint or index on exactly these three columns.
        command.CommandText = """
            INSERT INTO sync_meta (owner_kind, owner_id, key, value)
            VALUES ($ok, $oi, $k, $val)
            ON CONFLICT(owner_kind, owner_id, key) DO UPDATE SET value = excluded.value;
            """;
        command.Parameters.AddWithValue("$ok", ownerKind);
        command.Parameters.AddWithValue("$oi", ownerId);
        command.Parameters.AddWithValue("$k", key);
        command.Parameters.AddWithValue("$val", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lock-free form of RemoveSyncMeta for callers that already hold the lock, optionally inside
    /// their transaction.
    /// </summary>
    private void RemoveSyncMetaCore(string ownerKind, string ownerId, string key, SqliteTransaction? transaction = null)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM sync_meta WHERE owner_kind = $ok AND owner_id = $oi AND key = $k";
        command.Parameters.AddWithValue("$ok", ownerKind);
        command.Parameters.AddWithValue("$oi", ownerId);
        command.Parameters.AddWithValue("$k", key);
        command.ExecuteNonQuery();
    }

    // ---- Session lifecycle ----

    /// <summary>
    /// Initializes the session start time on first run.
    /// Seeds started_at = UtcNow if no session row exists yet.
    /// </summary>
    public void InitializeSession(Guid sessionId)
    {
        AcquireLock();
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM app_session WHERE id = 1";
            // If row 1 already exists, the method returns early and the stored start time and uuid
            // are kept. The sessionId passed in is then not saved.
            if ((long)cmd.ExecuteScalar()! > 0) return;

            // The same command object is reused. The COUNT query bound no parameters, so the two
            // added next are the only ones.
            cmd.CommandText = "INSERT INTO app_session (id, session_uuid, started_at) VALUES (1, $uuid, $at)";
            cmd.Parameters.AddWithValue("$uuid", sessionId.ToString());
            // The "O" round-trip format keeps the UTC marker, which GetSessionState reads back
            // with RoundtripKind.
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns false when there is no session row or the column is NULL. Any non-zero value counts
    /// as sent.
    /// </summary>
    public bool GetSessionExpiryWarningSent()
    {
        AcquireLock();
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT expiry_warning_sent FROM app_session WHERE id = 1";
            var v = cmd.ExecuteScalar();
            return v is not null and not DBNull && Convert.ToInt64(v) != 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Marks the session expiry warning as sent.
    /// Returns SQLite's affected-row count of the update.
    /// </summary>
    public int SetSessionExpiryWarningSent()
    {
        // The count is 0 when no session row exists and 1 when row 1 was updated.
        AcquireLock();
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE app_session SET expiry_warning_sent = 1 WHERE id = 1";
            return cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes the session row and guest devices and notifications in one transaction. Other guest
    /// tables are left in place, unlike ClearData. Microsoft.Data.Sqlite runs all three statements
    /// in one ExecuteNonQuery.
    /// </summary>
    public void ClearSession()
    {
        AcquireLock();
        try
        {
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                DELETE FROM app_session;
                DELETE FROM devices WHERE owner_kind = 'guest';
                DELETE FROM notifications WHERE owner_kind = 'guest';
                """;
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns None with no values when no session row exists. Otherwise it returns Active or
    /// Expired, measured from started_at against UtcNow.
    /// </summary>
    public (SessionState State, Guid? SessionId, DateTime? StartedAt) GetSessionState()
    {
        AcquireLock();
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT started_at, session_uuid FROM app_session WHERE id = 1";
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return (SessionState.None, null, null);

            // RoundtripKind keeps the UTC kind parsed from the stored "O" text, so subtracting
            // from UtcNow compares like with like. DateTime.Parse throws FormatException if the
            // stored text is not a valid date.
            var startedAt = DateTime.Parse(reader.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind);
            var elapsed = DateTime.UtcNow - startedAt;
            // The session expires once the elapsed time reaches SessionTimeHours. For example,
            // with a limit of 24, a session started 24.0 hours ago is Expired, and one started
            // 23.9 hours ago is Active.
            var state = elapsed.TotalHours >= AppSettings.SessionTimeHours
                ? SessionState.Expired
                : SessionState.Active;

            Guid? sessionId = null;
            // The session id is left null when the column is NULL or does not parse as a Guid,
            // while state and startedAt are still returned.
            if (!reader.IsDBNull(1) && Guid.TryParse(reader.GetString(1), out var gid)) sessionId = gid;

            return (state, sessionId, startedAt);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clears the session and all guest-owned data: devices, notifications,
    /// settings, bindings, macros and presets.
    /// </summary>
    public void ClearData()
    {
        // Every statement runs in one transaction, so a failure part-way leaves no half-cleared
        // guest data. Only guest-owned rows are removed, and user-owned data stays.
        AcquireLock();
        try
        {
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            // Child rows are deleted through subqueries on their parent table, so each must run
            // before its parent's DELETE. Once the guest macros or presets are gone, the
            // subqueries would find no ids and the events and preset snapshots would be left
            // behind.
            cmd.CommandText = """
                DELETE FROM devices WHERE owner_kind = 'guest';
                DELETE FROM app_session;
                DELETE FROM notifications WHERE owner_kind = 'guest';
                DELETE FROM device_settings WHERE owner_kind = 'guest';
                DELETE FROM app_preferences WHERE owner_kind = 'guest';
                DELETE FROM device_rgb WHERE owner_kind = 'guest';
                DELETE FROM device_rgb_effect WHERE owner_kind = 'guest';
                DELETE FROM button_bindings WHERE owner_kind = 'guest';
                DELETE FROM key_bindings WHERE owner_kind = 'guest';
                DELETE FROM device_applied_preset WHERE owner_kind = 'guest';
                DELETE FROM key_macro_bindings WHERE owner_kind = 'guest';
                DELETE FROM device_actuation WHERE owner_kind = 'guest';
                DELETE FROM device_extended_keys WHERE owner_kind = 'guest';
                -- Delete events for guest macros before the macros themselves.
                DELETE FROM macro_events WHERE macro_id IN (
                    SELECT id FROM macros WHERE owner_kind = 'guest'
                );
                DELETE FROM macros WHERE owner_kind = 'guest';
                -- Cascade preset snapshots for guest-owned presets before dropping
                -- the presets themselves.
                DELETE FROM preset_button_bindings WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_rgb_effect WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_rgb WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_settings WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_key_bindings WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_actuation WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_extended_keys WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM preset_key_macro_bindings WHERE preset_id IN (
                    SELECT id FROM presets WHERE owner_kind = 'guest'
                );
                DELETE FROM presets WHERE owner_kind = 'guest';
                """;
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        finally
        {
            _lock.Release();
        }
    }
    /// <summary>
    /// Lists one owner's presets for one device, identified by vendor and product id, ordered by
    /// id. Unlike GetDirtyPresets it does not load local_rev, so these records are not meant to be
    /// passed to ClearPresetDirty.
    /// </summary>
    public List<PresetRecord> GetPresets(string ownerKind, string ownerId, int vendorId, int productId)
    {
        AcquireLock();
        try
        {
            var result = new List<PresetRecord>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT id, name, description, is_default, uid, server_updated_at, is_dirty FROM presets WHERE owner_kind = $ok AND owner_id = $oi AND vendor_id = $v AND product_id = $p ORDER BY id";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            command.Parameters.AddWithValue("$v", vendorId);
            command.Parameters.AddWithValue("$p", productId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(new() { Id = reader.GetInt32(0), Name = reader.GetString(1), Description = reader.GetString(2), IsDefault = reader.GetInt32(3) != 0, Uid = reader.GetString(4), ServerUpdatedAt = reader.IsDBNull(5) ? null : reader.GetString(5), IsDirty = reader.GetInt32(6) != 0, OwnerKind = ownerKind, OwnerId = ownerId });
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Server-uid → local-id index of the owner's presets (mirrors GetMacroIdsByUid).
    /// </summary>
    public Dictionary<string, int> GetPresetIdsByUid(string ownerKind, string ownerId)
    {
        AcquireLock();
        try
        {
            var result = new Dictionary<string, int>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT uid, id FROM presets WHERE owner_kind = $ok AND owner_id = $oi";
            command.Parameters.AddWithValue("$ok", ownerKind);
            command.Parameters.AddWithValue("$oi", ownerId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[reader.GetString(0)] = reader.GetInt32(1);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }
}
