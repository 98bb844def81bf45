namespace RenlaNor.App.Services;

/// <summary>
/// A keyboard's per-key macro bindings, in the key_macro_bindings rows that preset snapshots copy,
/// so capturing or applying a preset carries them.
/// </summary>
public sealed partial class LocalStorageService
{
    public List<(int MatrixIndex, int MacroId)> GetDeviceKeyMacroBindings(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey) => Locked(() =>
        Query($"SELECT matrix_index, macro_id FROM key_macro_bindings WHERE {BucketWhere} AND macro_id IS NOT NULL ORDER BY matrix_index",
            r => (r.GetInt32(0), r.GetInt32(1)), Bucket(ownerKind, ownerId, vendorId, productId, deviceKey)));

    /// <summary>Binds the key at <paramref name="matrixIndex"/> to a macro; a null id unbinds it.</summary>
    public void SetDeviceKeyMacroBinding(string ownerKind, string ownerId, int vendorId, int productId, string deviceKey,
        int matrixIndex, int? macroId) => Locked(() =>
    {
        var bucket = Bucket(ownerKind, ownerId, vendorId, productId, deviceKey);
        if (macroId is { } id)
            Execute($"INSERT OR REPLACE INTO key_macro_bindings ({BucketKey}, matrix_index, macro_id) VALUES ($ok, $oi, $v, $p, $dk, $m, $id)", null,
                [.. bucket, ("$m", matrixIndex), ("$id", id)]);
        else
            Execute($"DELETE FROM key_macro_bindings WHERE {BucketWhere} AND matrix_index = $m", null, [.. bucket, ("$m", matrixIndex)]);
    });
}
