/*
 * Keeps one SQLite connection to a per-user database file, guarded by a one-slot semaphore, and a
 * background thread that runs queued actions one at a time in queue order. The constructor creates
 * the folder, opens the file and builds the schema. That schema is the fixed tables, plus one
 * table for each settings-bucket entry and, for most entries, a preset snapshot table. The
 * constructor then seeds the sync marker counter before starting the thread. Dispose stops new
 * work, lets queued work finish, joins the thread, then closes the connection under the lock. The
 * saved sign-in and the guest-to-user copy run their SQL under that same lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using RenlaNor.Common.Classes;

namespace RenlaNor.App.Services;

/// <summary>
/// The store itself: the per-user database file, its schema, the lock every member takes, the
/// storage thread, the saved sign-in and the guest-to-user migration.
/// </summary>
public sealed partial class LocalStorageService
{
    /// <summary>
    /// Values of the owner_kind columns. For a user, owner_id is the customer id as invariant text;
    /// for a guest, it is the guest session Guid as text.
    /// </summary>
    public const string OwnerKindUser = "user";
    public const string OwnerKindGuest = "guest";
    /// <summary>
    /// Values of sync_tombstones.kind, one for each syncable row type.
    /// </summary>
    public const string TombstoneKindMacro = "macro";
    public const string TombstoneKindPreset = "preset";
    public const string TombstoneKindNotification = "notification";

    private const string DatabaseFileName = "storage.db";

    // Settings-bucket columns shared by every per-device table.
    private const string BucketColumns =
        "owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, vendor_id INTEGER NOT NULL, product_id INTEGER NOT NULL, device_key TEXT NOT NULL DEFAULT ''";
    /// <summary>
    /// The columns that identify one settings bucket. Every bucket table's UNIQUE constraint starts
    /// with them, so INSERT OR REPLACE overwrites at most one row per owner, device and key.
    /// </summary>
    private const string BucketKey = "owner_kind, owner_id, vendor_id, product_id, device_key";

    // Column types of every key column and field the settings buckets and preset snapshots hold.
    private static readonly Dictionary<string, string> ColumnTypes = new()
    {
        ["is_enabled"] = "INTEGER NOT NULL DEFAULT 1", ["selected_effect"] = "TEXT NOT NULL DEFAULT ''",
        ["effect_key"] = "TEXT NOT NULL", ["hex"] = "TEXT NOT NULL DEFAULT ''", ["brightness"] = "REAL NOT NULL DEFAULT 0",
        ["speed"] = "REAL NOT NULL DEFAULT 0", ["is_rainbow"] = "INTEGER NOT NULL DEFAULT 0",
        ["key"] = "TEXT NOT NULL", ["value"] = "REAL NOT NULL",
        ["macro_id"] = "INTEGER", ["preset_id"] = "INTEGER NOT NULL",
    };

    /// <summary>
    /// The one connection every query here uses. Callers hold _lock around it, so no two commands
    /// run on it at once.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// One slot, held around each use of _connection, including by Dispose before it closes it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Work for the storage thread; CompleteAdding in Dispose ends the thread's consuming loop once
    /// the queue is empty.
    /// </summary>
    private readonly BlockingCollection<Action> _storageQueue = new();
    private readonly Thread _storageThread;
    /// <summary>
    /// Counter for sync dirty markers, seeded in the constructor from the largest value stored in
    /// sync_meta.
    /// </summary>
    private long _syncDirtyGeneration;
    /// <summary>
    /// Read without the lock by RunOnStorageAsync on any thread, so volatile keeps Dispose's write
    /// visible to them.
    /// </summary>
    private volatile bool _isShutDown;

    /// <summary>Raised after a change that the cloud sync has to push.</summary>
    public event Action? SyncRelevantDataChanged;

    /// <summary>True once <see cref="Dispose"/> has begun; queued work then yields default.</summary>
    public bool IsShutDown => _isShutDown;

    /// <summary>
    /// Opens (and on first start creates) the database in the App's data folder, RenlaNor under
    /// local application data, and starts the storage thread.
    /// </summary>
    public LocalStorageService()
    {
        // The folder name comes from InstallLayout. CreateDirectory does nothing when the folder
        // already exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            InstallLayout.AppDataFolderName);
        Directory.CreateDirectory(folder);

        // With pooling off, disposing the connection in Dispose releases the file instead of
        // parking it in a pool.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, DatabaseFileName),
            Pooling = false,
        }.ToString());
        _connection.Open();
        // The schema has to exist before the sync_meta query below reads it.
        CreateSchema();

        // Seeded above every stored marker, so a new mark never equals one written before a restart.
        using (var command = _connection.CreateCommand())
        {
            // Takes the largest integer-cast value across all owners and keys. An empty table
            // gives NULL, which COALESCE turns into 0. Stored values '5' and '12' seed 12.
            command.CommandText = "SELECT COALESCE(MAX(CAST(value AS INTEGER)), 0) FROM sync_meta";
            // Math.Max keeps a negative stored value from seeding below 0.
            _syncDirtyGeneration = Math.Max(0, Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
        }

        // A background thread, so it does not keep the process alive if Dispose is never called.
        _storageThread = new Thread(RunStorageLoop) { IsBackground = true, Name = "LocalStorage" };
        _storageThread.Start();
    }

    /// <summary>
    /// Builds all the DDL into one string and runs it as one command. IF NOT EXISTS skips tables
    /// that are already there, so a column added here never reaches an existing table.
    /// </summary>
    private void CreateSchema()
    {
        // app_session and saved_auth hold at most one row each: CHECK (id = 1) allows only id 1.
        var sql = new StringBuilder("""
            CREATE TABLE IF NOT EXISTS devices (
                id INTEGER PRIMARY KEY AUTOINCREMENT, owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL,
                name TEXT NOT NULL DEFAULT '', device_type_label TEXT NOT NULL DEFAULT '', card_type TEXT NOT NULL DEFAULT 'single',
                device_key TEXT NOT NULL DEFAULT '', image_path TEXT, image_scale REAL NOT NULL DEFAULT 0, battery_level INTEGER,
                low_battery_announced_band INTEGER NOT NULL DEFAULT 0, settings_device_key TEXT NOT NULL DEFAULT '',
                connection_icon TEXT, vendor_id INTEGER NOT NULL DEFAULT 0, product_id INTEGER NOT NULL DEFAULT 0,
                merge_transports INTEGER NOT NULL DEFAULT 0, settings_vendor_id INTEGER NOT NULL DEFAULT 0,
                settings_product_id INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS notifications (
                id INTEGER PRIMARY KEY AUTOINCREMENT, owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL,
                title TEXT NOT NULL DEFAULT '', subtitle TEXT NOT NULL DEFAULT '', icon_data TEXT NOT NULL DEFAULT '',
                icon_uri TEXT NOT NULL DEFAULT '', icon_width REAL NOT NULL DEFAULT 0, icon_height REAL NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL, type TEXT NOT NULL DEFAULT '', is_read INTEGER NOT NULL DEFAULT 0,
                server_id INTEGER, is_dirty INTEGER NOT NULL DEFAULT 0, local_rev INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS macros (
                id INTEGER PRIMARY KEY AUTOINCREMENT, owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, uid TEXT NOT NULL,
                name TEXT NOT NULL, repeat_count INTEGER NOT NULL DEFAULT 1, repeat_mode INTEGER NOT NULL DEFAULT 0,
                vendor_id INTEGER NOT NULL DEFAULT 0, product_id INTEGER NOT NULL DEFAULT 0, server_updated_at TEXT,
                is_dirty INTEGER NOT NULL DEFAULT 1, local_rev INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS macro_events (
                macro_id INTEGER NOT NULL, ordinal INTEGER NOT NULL, key_code INTEGER NOT NULL, is_press INTEGER NOT NULL,
                delay_ms INTEGER NOT NULL, PRIMARY KEY (macro_id, ordinal));
            CREATE TABLE IF NOT EXISTS presets (
                id INTEGER PRIMARY KEY AUTOINCREMENT, owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, uid TEXT NOT NULL,
                name TEXT NOT NULL, description TEXT NOT NULL DEFAULT '', is_default INTEGER NOT NULL DEFAULT 0,
                vendor_id INTEGER NOT NULL DEFAULT 0, product_id INTEGER NOT NULL DEFAULT 0, server_updated_at TEXT,
                is_dirty INTEGER NOT NULL DEFAULT 1, local_rev INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS sync_tombstones (
                owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, kind TEXT NOT NULL, uid TEXT NOT NULL,
                vendor_id INTEGER NOT NULL DEFAULT 0, product_id INTEGER NOT NULL DEFAULT 0, server_updated_at TEXT,
                UNIQUE (owner_kind, owner_id, kind, uid));
            CREATE TABLE IF NOT EXISTS sync_meta (
                owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, key TEXT NOT NULL, value TEXT NOT NULL,
                UNIQUE (owner_kind, owner_id, key));
            CREATE TABLE IF NOT EXISTS app_session (
                id INTEGER PRIMARY KEY CHECK (id = 1), session_uuid TEXT, started_at TEXT NOT NULL,
                expiry_warning_sent INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS app_preferences (
                owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, key TEXT NOT NULL, value REAL NOT NULL,
                UNIQUE (owner_kind, owner_id, key));
            CREATE TABLE IF NOT EXISTS saved_auth (
                id INTEGER PRIMARY KEY CHECK (id = 1), customer_id INTEGER NOT NULL, email TEXT NOT NULL,
                nickname TEXT NOT NULL, token BLOB NOT NULL, expires_at TEXT NOT NULL);

            """);
        // Each entry gives a table name, its extra key column (empty when a bucket has one row),
        // and a comma list of fields.
        foreach (var (table, keyColumn, fields) in SettingsBucketTables)
        {
            var columns = ColumnList(keyColumn, fields);
            // Example: key column "key" gives UNIQUE (owner_kind, owner_id, vendor_id, product_id,
            // device_key, key); an empty key column leaves just the bucket key.
            var unique = keyColumn.Length == 0 ? BucketKey : $"{BucketKey}, {keyColumn}";
            sql.Append($"CREATE TABLE IF NOT EXISTS {table} ({BucketColumns}, {ColumnDefinitions(columns)}, UNIQUE ({unique}));\n");
            // A snapshot table swaps the bucket columns for preset_id, so each preset holds its
            // own copy of the bucket's rows.
            if (PresetTableOf(table) is { } presetTable)
            {
                var presetUnique = keyColumn.Length == 0 ? "preset_id" : $"preset_id, {keyColumn}";
                sql.Append($"CREATE TABLE IF NOT EXISTS {presetTable} (preset_id INTEGER NOT NULL, {ColumnDefinitions(columns)}, UNIQUE ({presetUnique}));\n");
            }
        }

        // Every statement goes through one command, run once.
        using var command = _connection.CreateCommand();
        command.CommandText = sql.ToString();
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Example: key column "key" with fields "value, is_enabled," gives [key, value, is_enabled].
    /// Blank entries, such as one left by a trailing comma, are dropped.
    /// </summary>
    private static string[] ColumnList(string keyColumn, string fields) =>
        (keyColumn.Length == 0 ? fields : $"{keyColumn}, {fields}")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A column missing from ColumnTypes gets INTEGER NOT NULL DEFAULT 0. Example: "value" gives
    /// "value REAL NOT NULL".
    /// </summary>
    private static string ColumnDefinitions(string[] columns) =>
        string.Join(", ", columns.Select(c => $"{c} {ColumnTypes.GetValueOrDefault(c, "INTEGER NOT NULL DEFAULT 0")}"));

    /// <summary>The preset snapshot table of a settings-bucket table; null for the applied preset.</summary>
    private static string? PresetTableOf(string bucketTable) => bucketTable switch
    {
        "device_applied_preset" => null,
        "button_bindings" or "key_bindings" or "key_macro_bindings" => "preset_" + bucketTable,
        _ => "preset_" + bucketTable["device_".Length..],
    };

    /// <summary>
    /// A blocking wait on the calling thread. SemaphoreSlim is not reentrant, so taking the lock
    /// again while holding it blocks forever. Every path here that takes it releases it in a
    /// finally.
    /// </summary>
    private void AcquireLock() => _lock.Wait();

    /// <summary>
    /// Handlers run on the raising thread; from MigrateGuestToUserAsync that is the storage thread,
    /// after the lock is released.
    /// </summary>
    private void RaiseSyncRelevantDataChanged() => SyncRelevantDataChanged?.Invoke();

    /// <summary>
    /// Builds the sync_meta key for a device's state. Example: vendor 1 and product 2 give
    /// "devicestate.1:2.dirty"; the invariant culture keeps the numbers free of group separators.
    /// </summary>
    public static string SyncMetaDeviceStateDirty(int vendorId, int productId) =>
        string.Create(CultureInfo.InvariantCulture, $"devicestate.{vendorId}:{productId}.dirty");

    public static string SyncMetaDeviceStateUpdatedAt(int vendorId, int productId) =>
        string.Create(CultureInfo.InvariantCulture, $"devicestate.{vendorId}:{productId}.updated_at");

    // ---- Storage thread ----

    private void RunStorageLoop()
    {
        // Blocks while the queue is empty, and ends once CompleteAdding has been called and the
        // queue has drained. Each item comes from RunOnStorageAsync, whose wrapper catches
        // exceptions into its task, so one failure does not stop the loop.
        foreach (var work in _storageQueue.GetConsumingEnumerable())
            work();
    }

    /// <summary>Runs <paramref name="work"/> on the storage thread; after shutdown it does nothing.</summary>
    public Task RunOnStorageAsync(Action work) => RunOnStorageAsync<bool>(() =>
    {
        work();
        return true;
    });

    /// <summary>
    /// Runs <paramref name="work"/> on the storage thread, one item at a time in queue order. The
    /// result is default once storage has shut down; an exception faults the task.
    /// </summary>
    public Task<T?> RunOnStorageAsync<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the storage
        // thread when the result is set.
        var completion = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        }

        try
        {
            // TryAdd throws once CompleteAdding has been called; the check first avoids that in
            // most cases, and either way the task then ends with default.
            if (!_isShutDown && _storageQueue.TryAdd(Run)) return completion.Task;
        }
        catch (InvalidOperationException)
        {
            // Shutdown closed the queue between the check and the add.
        }
        // Example: RunOnStorageAsync<int> after Dispose yields 0 and never runs work; the Action
        // overload completes without running.
        completion.SetResult(default);
        return completion.Task;
    }

    /// <summary>Lets queued work finish, then stops the storage thread and closes the database.</summary>
    public void Dispose()
    {
        // Any call after the first returns at once.
        if (_isShutDown) return;
        _isShutDown = true;
        // Work already queued still runs; the loop ends after it.
        _storageQueue.CompleteAdding();
        // When Dispose runs on the storage thread itself, the join is skipped, since that thread
        // would wait on itself forever.
        if (Thread.CurrentThread != _storageThread) _storageThread.Join();
        // Waits for any caller still using the connection off the storage thread before closing
        // it.
        AcquireLock();
        try
        {
            _connection.Dispose();
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---- Saved sign-in ----

    /// <summary>
    /// Remembers the signed-in account. On Windows the token is protected with DPAPI for the
    /// current user; elsewhere it is kept as it is in this per-user database.
    /// </summary>
    public void SaveAuth(int customerId, string email, string nickname, string token, DateTime expiresAt)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        // DPAPI with CurrentUser scope and the fixed entropy ties the stored bytes to this Windows
        // user; on other systems the UTF-8 bytes are stored as they are.
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, SavedTokenEntropy, DataProtectionScope.CurrentUser);
        // INSERT OR REPLACE on id 1 keeps at most one saved sign-in; the expiry is stored as UTC
        // round-trip text.
        Locked(() => Execute("""
            INSERT OR REPLACE INTO saved_auth (id, customer_id, email, nickname, token, expires_at)
            VALUES (1, $cid, $email, $nick, $token, $exp)
            """, null, ("$cid", customerId), ("$email", email), ("$nick", nickname), ("$token", bytes),
            ("$exp", expiresAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))));
    }

    /// <summary>The remembered sign-in, or null when none is saved or its token can't be read.</summary>
    public SavedAuth? LoadSavedAuth()
    {
        AcquireLock();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT customer_id, email, nickname, token, expires_at FROM saved_auth WHERE id = 1";
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            // Column 3 is the token BLOB.
            var bytes = (byte[])reader.GetValue(3);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Bytes protected for another Windows user fail to unprotect; that is treated
                    // as no saved sign-in.
                    bytes = ProtectedData.Unprotect(bytes, SavedTokenEntropy, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
            return new SavedAuth
            {
                CustomerId = reader.GetInt32(0),
                Email = reader.GetString(1),
                Nickname = reader.GetString(2),
                Token = Encoding.UTF8.GetString(bytes),
                TokenExpiresAtUtc = DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            };
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes the single row, if one exists.
    /// </summary>
    public void ClearSavedAuth() => Locked(() => Execute("DELETE FROM saved_auth", null));

    // ---- Guest to user ----

    /// <summary>
    /// Copies the guest's settings buckets, app preferences, macros and presets (with their events
    /// and snapshots) to the new user, on the storage thread. Macros and presets get new ids, and
    /// the bindings and applied presets that name them are re-pointed at the copies.
    /// </summary>
    public Task MigrateGuestToUserAsync(Guid guestSessionId, int customerId) => RunOnStorageAsync(() =>
    {
        var guestId = guestSessionId.ToString();
        var userId = customerId.ToString(CultureInfo.InvariantCulture);
        // Taken inside the storage-thread work, so other locked members wait until the copy
        // commits.
        AcquireLock();
        try
        {
            // One transaction: if anything throws before Commit, disposing tx rolls back every
            // copy.
            using var tx = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = tx;
            // The owner parameters stay on the command for every statement below; per-row
            // parameters are removed after each use.
            command.Parameters.AddWithValue("$gk", OwnerKindGuest);
            command.Parameters.AddWithValue("$gi", guestId);
            command.Parameters.AddWithValue("$uk", OwnerKindUser);
            command.Parameters.AddWithValue("$ui", userId);
            // The temp table maps each old macro or preset id to its copy, and it is emptied so a
            // second migration on this connection starts clean.
            command.CommandText = "CREATE TEMP TABLE IF NOT EXISTS migrated_ids (tbl TEXT NOT NULL, old_id INTEGER NOT NULL, new_id INTEGER NOT NULL); DELETE FROM temp.migrated_ids;";
            command.ExecuteNonQuery();

            // Ids are read first and copied one at a time, in id order, so last_insert_rowid()
            // pairs each copy with its source. A table named "macros" gets the macro columns; any
            // other table gets the preset columns.
            foreach (var table in SettingsBucketSurrogateKeyTables)
            {
                var columns = table == "macros"
                    ? "uid, name, repeat_count, repeat_mode, vendor_id, product_id"
                    : "uid, name, description, is_default, vendor_id, product_id";
                command.CommandText = $"SELECT id FROM {table} WHERE owner_kind = $gk AND owner_id = $gi ORDER BY id";
                var ids = new List<long>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) ids.Add(reader.GetInt64(0));
                foreach (var oldId in ids)
                {
                    command.Parameters.AddWithValue("$old", oldId);
                    command.Parameters.AddWithValue("$tbl", table);
                    // The copy keeps the uid but starts unsynced: server_updated_at NULL, is_dirty
                    // 1, local_rev 1.
                    command.CommandText = $"""
                        INSERT INTO {table} (owner_kind, owner_id, {columns}, server_updated_at, is_dirty, local_rev)
                        SELECT $uk, $ui, {columns}, NULL, 1, 1 FROM {table} WHERE id = $old;
                        INSERT INTO temp.migrated_ids (tbl, old_id, new_id) VALUES ($tbl, $old, last_insert_rowid());
                        """;
                    command.ExecuteNonQuery();
                    // Removing $old and $tbl lets the next row bind fresh values instead of
                    // stacking parameters with the same name.
                    command.Parameters.Remove(command.Parameters["$old"]);
                    command.Parameters.Remove(command.Parameters["$tbl"]);
                }
            }

            // Child rows follow their parent to its new id.
            var copies = new List<(string Table, string Columns, string Where)>
            {
                ("macro_events", "macro_id, ordinal, key_code, is_press, delay_ms", "t.macro_id IN (SELECT old_id FROM temp.migrated_ids WHERE tbl = 'macros')"),
                ("app_preferences", "owner_kind, owner_id, key, value", "t.owner_kind = $gk AND t.owner_id = $gi"),
            };
            // Each bucket table copies the guest's rows; its snapshot table, if any, copies the
            // rows of migrated presets.
            foreach (var (table, keyColumn, fields) in SettingsBucketTables)
            {
                var columns = string.Join(", ", ColumnList(keyColumn, fields));
                // An applied preset that names no copied preset is left behind.
                copies.Add((table, $"{BucketKey}, {columns}", table == "device_applied_preset"
                    ? "t.owner_kind = $gk AND t.owner_id = $gi AND t.preset_id IN (SELECT old_id FROM temp.migrated_ids WHERE tbl = 'presets')"
                    : "t.owner_kind = $gk AND t.owner_id = $gi"));
                if (PresetTableOf(table) is { } presetTable)
                    copies.Add((presetTable, $"preset_id, {columns}", "t.preset_id IN (SELECT old_id FROM temp.migrated_ids WHERE tbl = 'presets')"));
            }
            foreach (var (table, columns, where) in copies)
            {
                // Owner columns become the user, and id columns go through migrated_ids. Example:
                // guest macro 7 copied as 31 turns a row with macro_id 7 into one with macro_id
                // 31. A macro_id with no match becomes NULL.
                var select = string.Join(", ", columns.Split(", ").Select(c => c switch
                {
                    "owner_kind" => "$uk",
                    "owner_id" => "$ui",
                    "macro_id" => "(SELECT new_id FROM temp.migrated_ids WHERE tbl = 'macros' AND old_id = t.macro_id)",
                    "preset_id" => "(SELECT new_id FROM temp.migrated_ids WHERE tbl = 'presets' AND old_id = t.preset_id)",
                    _ => "t." + c,
                }));
                // INSERT OR REPLACE: an existing user row with the same unique key is overwritten
                // by the guest's.
                command.CommandText = $"INSERT OR REPLACE INTO {table} ({columns}) SELECT {select} FROM {table} t WHERE {where}";
                command.ExecuteNonQuery();
            }
            tx.Commit();
        }
        finally
        {
            _lock.Release();
        }
        // Raised only after a successful commit and the release of the lock. An exception skips it
        // and faults the returned task.
        RaiseSyncRelevantDataChanged();
    });
}
