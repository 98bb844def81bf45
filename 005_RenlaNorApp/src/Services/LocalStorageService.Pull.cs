using System.Globalization;
using Microsoft.Data.Sqlite;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Rows written by the settings pull (<see cref="SettingsSyncService"/>): kept under the server's uid, clean, with the
/// server's updated_at. A local row of the same uid that still has unpushed edits wins and is left as it is.
/// </summary>
public sealed partial class LocalStorageService
{
    /// <summary>Stores a pulled macro with its events; returns its local id, or null when the local row won.</summary>
    public int? StorePulledMacro(string ownerKind, string ownerId, int vendorId, int productId, MacroRecord macro) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        var id = UpsertPulledRowCore(tx, "macros", ownerKind, ownerId, vendorId, productId, macro.Uid, macro.ServerUpdatedAt,
            ("name", macro.Name), ("repeat_count", macro.RepeatCount), ("repeat_mode", (int)macro.Mode));
        if (id is { } macroId)
        {
            Execute("DELETE FROM macro_events WHERE macro_id = $id", tx, ("$id", macroId));
            foreach (var (e, ordinal) in macro.Events.Select((e, i) => (e, i)))
                Execute("INSERT INTO macro_events (macro_id, ordinal, key_code, is_press, delay_ms) VALUES ($id, $o, $k, $p, $d)", tx,
                    ("$id", macroId), ("$o", ordinal), ("$k", (int)e.KeyCode), ("$p", e.IsPress ? 1 : 0), ("$d", e.DelayMs));
        }
        tx.Commit();
        return id;
    });

    /// <summary>Stores a pulled preset row (its snapshot is the caller's); returns its local id, or null when the local row won.</summary>
    public int? StorePulledPreset(string ownerKind, string ownerId, int vendorId, int productId, PresetRecord preset) => Locked(() =>
    {
        using var tx = _connection.BeginTransaction();
        var id = UpsertPulledRowCore(tx, "presets", ownerKind, ownerId, vendorId, productId, preset.Uid, preset.ServerUpdatedAt,
            ("name", preset.Name), ("description", preset.Description), ("is_default", preset.IsDefault ? 1 : 0));
        tx.Commit();
        return id;
    });

    private int? UpsertPulledRowCore(SqliteTransaction tx, string table, string ownerKind, string ownerId, int vendorId, int productId,
        string uid, string? serverUpdatedAt, params (string Column, object Value)[] fields)
    {
        (string, object?)[] parameters =
        [
            ("$ok", ownerKind), ("$oi", ownerId), ("$uid", uid), ("$v", vendorId), ("$p", productId), ("$at", serverUpdatedAt),
            .. fields.Select(f => ("$" + f.Column, (object?)f.Value)),
        ];
        int? existing = null;
        using (var find = Command($"SELECT id, is_dirty FROM {table} WHERE owner_kind = $ok AND owner_id = $oi AND uid = $uid", tx, parameters))
        using (var reader = find.ExecuteReader())
        {
            if (reader.Read())
            {
                if (reader.GetInt32(1) != 0) return null;
                existing = reader.GetInt32(0);
            }
        }

        if (existing is { } id)
        {
            var assignments = string.Join(", ", fields.Select(f => $"{f.Column} = ${f.Column}"));
            Execute($"UPDATE {table} SET {assignments}, vendor_id = $v, product_id = $p, server_updated_at = $at WHERE id = $id", tx,
                [.. parameters, ("$id", id)]);
            return id;
        }

        var columns = string.Join(", ", fields.Select(f => f.Column));
        var values = string.Join(", ", fields.Select(f => "$" + f.Column));
        using var insert = Command($"""
            INSERT INTO {table} (owner_kind, owner_id, uid, vendor_id, product_id, server_updated_at, is_dirty, local_rev, {columns})
            VALUES ($ok, $oi, $uid, $v, $p, $at, 0, 0, {values}) RETURNING id
            """, tx, parameters);
        return Convert.ToInt32(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
