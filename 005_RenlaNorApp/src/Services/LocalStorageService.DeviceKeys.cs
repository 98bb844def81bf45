/*
 * Reads and writes a keyboard's per-slot actuation rows and its extended-key rows, each scoped to
 * one owner and device by the shared Bucket parameters and BucketWhere filter. Reads map columns
 * by position into records and return them in slot order, or slot1 order for extended keys. Each
 * save runs inside the lock and a single transaction, so a failure part way through commits
 * nothing. Actuation saves can merge into existing slots, while extended-key saves always replace
 * the whole set.
 */
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// A keyboard's own actuation and extended keys, in the same rows as their preset snapshots
/// (device_actuation, device_extended_keys), so applying or capturing a preset carries them.
/// </summary>
public sealed partial class LocalStorageService
{
    /// <summary>
    /// Rows come back ordered by slot; rapid_trigger is stored as an integer and read as true for
    /// any non-zero value.
    /// </summary>
    public List<ActuationRecord> GetDeviceActuation(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey) => Locked(() =>
        Query($"SELECT slot, press_centi_mm, release_centi_mm, rapid_trigger, quick_press_centi_mm, quick_release_centi_mm FROM device_actuation WHERE {BucketWhere} ORDER BY slot",
            r => new ActuationRecord(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3) != 0, r.GetInt32(4), r.GetInt32(5)),
            Bucket(ownerKind, ownerId, vendorId, productId, deviceKey)));

    /// <summary>Stores <paramref name="records"/> over the rows of their slots; with <paramref name="replaceAll"/> every other row goes.</summary>
    public void SaveDeviceActuation(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        IEnumerable<ActuationRecord> records, bool replaceAll = false) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        using var tx = _connection.BeginTransaction();
        // Without replaceAll, slots missing from records keep their old rows: saving only slot 5
        // leaves slots 0 to 4 as they were.
        if (replaceAll) Execute($"DELETE FROM device_actuation WHERE {BucketWhere}", tx, bucket);
        // The five bucket placeholders come first in VALUES, so the columns named by BucketKey
        // must line up with $ok, $oi, $v, $p and $dk in that order.
        foreach (var a in records)
            Execute($"INSERT OR REPLACE INTO device_actuation ({BucketKey}, slot, press_centi_mm, release_centi_mm, rapid_trigger, quick_press_centi_mm, quick_release_centi_mm) VALUES ($ok, $oi, $v, $p, $dk, $s, $a, $b, $c, $d, $e)", tx,
                [.. bucket, ("$s", a.Slot), ("$a", a.PressCentiMm), ("$b", a.ReleaseCentiMm), ("$c", a.RapidTrigger ? 1 : 0), ("$d", a.QuickPressCentiMm), ("$e", a.QuickReleaseCentiMm)]);
        // If any insert throws, the using disposes the transaction uncommitted and the earlier
        // delete is discarded with it.
        tx.Commit();
    });

    public List<ExtendedKeyRecord> GetDeviceExtendedKeys(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey) => Locked(() =>
        Query($"SELECT mode, slot1, slot2, priority, time_ms, hold_type, hold_code1, hold_code2, tap_type, tap_code1, tap_code2 FROM device_extended_keys WHERE {BucketWhere} ORDER BY slot1",
            r => new ExtendedKeyRecord(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4),
                new ExtendedKeyCodeRecord(r.GetInt32(5), r.GetInt32(6), r.GetInt32(7)),
                new ExtendedKeyCodeRecord(r.GetInt32(8), r.GetInt32(9), r.GetInt32(10))),
            Bucket(ownerKind, ownerId, vendorId, productId, deviceKey)));

    /// <summary>Replaces the keyboard's whole extended-key set.</summary>
    public void SaveDeviceExtendedKeys(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        IEnumerable<ExtendedKeyRecord> records) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        using var tx = _connection.BeginTransaction();
        // This delete always runs, so an empty records list leaves the keyboard with no extended
        // keys at all.
        Execute($"DELETE FROM device_extended_keys WHERE {BucketWhere}", tx, bucket);
        // The column list puts slot1 before mode, unlike the SELECT above; placeholders are named,
        // so only this column list and its VALUES list have to agree.
        foreach (var k in records)
            Execute($"INSERT OR REPLACE INTO device_extended_keys ({BucketKey}, slot1, mode, slot2, priority, time_ms, hold_type, hold_code1, hold_code2, tap_type, tap_code1, tap_code2) VALUES ($ok, $oi, $v, $p, $dk, $a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k)", tx,
                [.. bucket, ("$a", k.Slot1), ("$b", k.Mode), ("$c", k.Slot2), ("$d", k.Priority), ("$e", k.TimeMs), ("$f", k.HoldKey.TypeByte), ("$g", k.HoldKey.Code1),
                    ("$h", k.HoldKey.Code2), ("$i", k.TapKey.TypeByte), ("$j", k.TapKey.Code1), ("$k", k.TapKey.Code2)]);
        tx.Commit();
    });
}
