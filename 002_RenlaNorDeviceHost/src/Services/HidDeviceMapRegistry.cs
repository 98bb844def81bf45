/*
 * Builds lookup tables once from the device maps of an IDeviceInfoProvider, then answers queries
 * by vendor display name and product name, by name for Bluetooth devices, or by VID:PID, turning
 * the chosen DeviceMap into a DeviceCatalogEntry. The constructor makes two passes. The first
 * groups maps flagged MergeTransports by uppercased name, to choose one settings vendor and
 * product ID per group and to collect that group's distinct vendor IDs. The second pass fills the
 * name, VID:PID and Bluetooth indexes. ToCatalogEntry reads the first-pass tables, so every
 * transport variant of a merged device reports the same settings IDs.
 */
using Google.Protobuf.Collections;
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.DeviceHost.Services
{
    public class HidDeviceMapRegistry
    {
        /// <summary>
        /// Keyed by BuildKey: the uppercased name alone, or "NAME|PRODUCT" when the map has a
        /// product name.
        /// </summary>
        private readonly Dictionary<string, DeviceMap> _maps = new();
        /// <summary>
        /// Keys look like "vid:pid:usb" or "vid:pid:bt", built from the raw ID strings without
        /// parsing or case folding.
        /// </summary>
        private readonly Dictionary<string, DeviceMap> _mapsByVidPid = new();
        private readonly Dictionary<string, DeviceMap> _bluetoothMapsByName = new();
        /// <summary>
        /// These three tables hold only groups of maps flagged MergeTransports, keyed by uppercased
        /// Name, and are read only while building catalog entries.
        /// </summary>
        private readonly Dictionary<string, int> _settingsProductIdByName = new();
        private readonly Dictionary<string, int> _settingsVendorIdByName = new();
        private readonly Dictionary<string, List<int>> _transportVendorIdsByName = new();

        public HidDeviceMapRegistry(IDeviceInfoProvider deviceInfoProvider)
        {
            ArgumentNullException.ThrowIfNull(deviceInfoProvider);

            // The Where filter guarantees Name is non-empty, so the null-forgiving Name! in
            // GroupBy cannot hit null.
            foreach (var group in deviceInfoProvider.DevicesMaps
                .Where(m => m.MergeTransports && !string.IsNullOrEmpty(m.Name))
                .GroupBy(m => m.Name!.ToUpper()))
            {
                // Chooses the group member whose IDs become the settings IDs: first one whose
                // ConnectionType is "Wired" (any case), else the first map without Bluetooth, else
                // the first map. For a group [Bluetooth map, Wired map], the Wired map is chosen.
                var usb = group.FirstOrDefault(m => string.Equals(m.ConnectionType, "Wired", StringComparison.OrdinalIgnoreCase))
                          ?? group.FirstOrDefault(m => !m.HasBluetooth)
                          ?? group.First();
                // A non-numeric ID adds no entry, so ResolveSettingsProductId and
                // ResolveSettingsVendorId fall back to the map's own ID.
                if (int.TryParse(usb.ProductId, out var pid))
                    _settingsProductIdByName[group.Key] = pid;
                if (int.TryParse(usb.VendorId, out var vid))
                    _settingsVendorIdByName[group.Key] = vid;

                var vids = new List<int>();
                foreach (var entry in group)
                {
                    // Skips vendor IDs that are unparsable, zero or negative, and keeps the
                    // first-seen order without duplicates: "10", "10", "20" yields [10, 20].
                    if (!int.TryParse(entry.VendorId, out var v) || v <= 0)
                        continue;
                    if (!vids.Contains(v))
                        vids.Add(v);
                }
                if (vids.Count > 0)
                    _transportVendorIdsByName[group.Key] = vids;
            }

            // Second pass covers every map, merged or not, but a map missing Name or DeviceName is
            // indexed nowhere, not even by VID:PID.
            foreach (var dm in deviceInfoProvider.DevicesMaps)
            {
                if (string.IsNullOrEmpty(dm.Name) || string.IsNullOrEmpty(dm.DeviceName))
                    continue;

                // An empty ProductName gives the bare-name key that Find falls back to.
                var primaryKey = BuildKey(dm.Name, dm.ProductName);
                if (_maps.TryGetValue(primaryKey, out var existing))
                {
                    // Prefer the non-Bluetooth variant when both map to the same supplier/product name.
                    if (existing.HasBluetooth && !dm.HasBluetooth)
                        _maps[primaryKey] = dm;
                }
                else
                {
                    _maps[primaryKey] = dm;
                }

                // Secondary index by VID:PID; the first map seen for each key wins.
                var vidPidKey = BuildVidPidKey(dm.VendorId, dm.ProductId, dm.HasBluetooth);
                // First map wins per key, so a later duplicate VID:PID with the same Bluetooth
                // flag is ignored.
                if (!_mapsByVidPid.ContainsKey(vidPidKey))
                    _mapsByVidPid[vidPidKey] = dm;

                // Track Bluetooth devices by vendor name so a catalog entry can be resolved by name alone.
                if (dm.HasBluetooth)
                    _bluetoothMapsByName.TryAdd(dm.Name.ToUpper(), dm);
            }
        }

        /// <summary>
        /// Returns the DeviceMap for the given vendor display name and optional product name, or null if not found.
        /// Falls back to the default-product-name entry when the specific product is not matched.
        /// </summary>
        public DeviceMap? Find(string clientName, string? productName)
        {
            // Null or empty names return null before any key is built, since BuildKey would call
            // ToUpper on the name.
            if (string.IsNullOrEmpty(clientName))
                return null;

            // The product-specific key is tried only when a product name is given. Find("acme",
            // "X1") tries "ACME|X1" and then "ACME".
            if (!string.IsNullOrEmpty(productName) &&
                _maps.TryGetValue(BuildKey(clientName, productName), out var exact))
                return exact;

            return _maps.TryGetValue(BuildKey(clientName, null), out var fallback)
                ? fallback
                : null;
        }

        /// <summary>
        /// Returns a catalog entry for the given vendor display name and optional product name, or null if not found.
        /// </summary>
        public DeviceCatalogEntry? FindCatalogEntry(string clientName, string? productName)
        {
            // Shares Find's exact-then-fallback rule and only converts the result.
            var map = Find(clientName, productName);
            if (map == null)
                return null;
            return ToCatalogEntry(map);
        }

        /// <summary>
        /// Resolves a catalog entry for a Bluetooth-connected device by vendor display name only,
        /// falling back to the default entry for that name.
        /// </summary>
        public DeviceCatalogEntry? FindBluetoothCatalogEntry(string clientName)
        {
            // The name is compared case-insensitively by uppercasing it, matching how the
            // Bluetooth index was filled.
            if (string.IsNullOrEmpty(clientName))
                return null;
            // With no Bluetooth map for the name, this falls back to the name-only entry in _maps,
            // which may be a wired map.
            if (!_bluetoothMapsByName.TryGetValue(clientName.ToUpper(), out var map))
                return FindCatalogEntry(clientName, null);
            return ToCatalogEntry(map);
        }

        /// <summary>
        /// Resolves a catalog entry by VID:PID, preferring the wired variant over the Bluetooth one.
        /// </summary>
        public DeviceCatalogEntry? FindCatalogEntryByVidPid(string vendorId, string productId)
        {
            // Both IDs must be present, because the key compares the strings exactly as given.
            if (string.IsNullOrEmpty(vendorId) || string.IsNullOrEmpty(productId))
                return null;

            // Try wired first (hasBluetooth = false)
            var key = BuildVidPidKey(vendorId, productId, false);
            // The USB key is checked before the Bluetooth key, so the wired map is returned when
            // both exist.
            if (_mapsByVidPid.TryGetValue(key, out var map))
                return ToCatalogEntry(map);

            // Fall back to wireless variant (hasBluetooth = true)
            key = BuildVidPidKey(vendorId, productId, true);
            if (_mapsByVidPid.TryGetValue(key, out map))
                return ToCatalogEntry(map);

            // Null when neither transport variant is indexed under these exact strings.
            return null;
        }

        /// <summary>
        /// Names are uppercased so lookups ignore case. The "|" separator keeps a product key apart
        /// from a bare-name key.
        /// </summary>
        private static string BuildKey(string name, string? productName)
            => string.IsNullOrEmpty(productName)
                ? name.ToUpper()
                : $"{name.ToUpper()}|{productName.ToUpper()}";

        /// <summary>
        /// IDs are not normalized, so "0A" and "0a" give different keys.
        /// </summary>
        private static string BuildVidPidKey(string vendorId, string productId, bool hasBluetooth)
            => $"{vendorId}:{productId}:{(hasBluetooth ? "bt" : "usb")}";

        /// <summary>
        /// Every nullable source value becomes an empty string, zero or false, so the entry carries
        /// no null. Lists are copied only when present and non-empty.
        /// </summary>
        private DeviceCatalogEntry ToCatalogEntry(DeviceMap m)
        {
            // Name is uppercased. VendorId and ProductId become 0 when they do not parse. The two
            // Unsupported flags invert the map's Supports values.
            var entry = new DeviceCatalogEntry
            {
                Name          = m.Name.ToUpper(),
                ProductName   = m.ProductName ?? string.Empty,
                DeviceName    = m.DeviceName ?? string.Empty,
                DisplayName   = m.DisplayName ?? string.Empty,
                DeviceType    = m.DeviceType ?? string.Empty,
                CardType      = m.CardType ?? string.Empty,
                ConnectionType = m.ConnectionType ?? string.Empty,
                ImagePath     = m.ImagePath ?? string.Empty,
                RgbImagePath  = m.RgbImagePath ?? string.Empty,
                HasBluetooth  = m.HasBluetooth,
                SupportsRgb          = m.SupportsRgb,
                SupportsButtonRemap  = m.SupportsButtonRemap,
                SupportsMacros       = m.SupportsMacros,
                SupportsActuation    = m.SupportsActuation,
                SupportsExtendedKeys = m.SupportsExtendedKeys,
                MergeTransports      = m.MergeTransports,
                SettingsProductId    = ResolveSettingsProductId(m),
                SettingsVendorId     = ResolveSettingsVendorId(m),
                ImageScale           = m.ImageScale.GetValueOrDefault(),
                KeyOverlayArtDim     = m.KeyOverlayArtDim.GetValueOrDefault(),
                MacroMaxDelayMs      = m.Macros?.MaxDelayMs ?? 0,
                MacroMaxRepetitions  = m.Macros?.MaxRepetitions ?? 0,
                DefaultDpi           = m.Defaults?.Dpi ?? 0,
                DefaultReportRateHz  = m.Defaults?.ReportRateHz ?? 0,
                DefaultButtonDebounceMs  = m.Defaults?.ButtonDebounceMs ?? 0,
                DefaultLiftOffDistanceMm = m.Defaults?.LiftOffDistanceMm ?? 0,
                DefaultRgbEnabled        = m.Defaults?.RgbEnabled ?? false,
                DefaultRgbEffect         = m.Defaults?.RgbEffect ?? string.Empty,
                DefaultRgbColorHex       = m.Defaults?.RgbColorHex ?? string.Empty,
                DefaultRgbBrightness     = m.Defaults?.RgbBrightness ?? 0,
                DefaultRgbSpeed          = m.Defaults?.RgbSpeed ?? 0,
                ConfigurationUnsupported = !m.SupportsConfiguration,
                AudioVolumeTarget        = m.AudioVolumeTarget ?? string.Empty,
                BatteryUnsupported       = !m.SupportsBattery,
                VendorId                 = int.TryParse(m.VendorId, out var vendorId) ? vendorId : 0,
                ProductId                = int.TryParse(m.ProductId, out var productId) ? productId : 0,
                DpiMin                   = m.DpiMin ?? 0,
                DpiMax                   = m.DpiMax ?? 0,
                DpiStep                  = m.DpiStep ?? 0,
                DpiSlotMin               = m.DpiSlotMin ?? 0,
                DpiSlotMax               = m.DpiSlotMax ?? 0
            };

            // TransportVendorIds is filled only for merged maps whose group had at least one
            // positive vendor ID.
            if (m.MergeTransports && !string.IsNullOrEmpty(m.Name)
                && _transportVendorIdsByName.TryGetValue(m.Name.ToUpper(), out var transportVids))
                entry.TransportVendorIds.AddRange(transportVids);

            if (m.SupportedMouseSettings is { Count: > 0 })
                entry.SupportedMouseSettings.AddRange(m.SupportedMouseSettings);

            if (m.SupportedAudioSettings is { Count: > 0 })
                entry.SupportedAudioSettings.AddRange(m.SupportedAudioSettings);

            if (m.DpiStages is { Count: > 0 })
                entry.DpiStages.AddRange(m.DpiStages);

            if (m.Hotspots is { Count: > 0 })
            {
                // Each hotspot is copied field by field. A missing LabelSide defaults to "Left".
                entry.Hotspots.AddRange(m.Hotspots.Select(h => new DeviceHotspot
                {
                    Id        = h.Id,
                    ButtonX   = h.ButtonX,
                    ButtonY   = h.ButtonY,
                    TargetX   = h.TargetX,
                    TargetY   = h.TargetY,
                    LabelSide = h.LabelSide ?? "Left",
                    Disabled  = h.Disabled
                }));
            }

            return entry;
        }

        /// <summary>
        /// For a merged map, returns the product ID of the group member chosen in the constructor.
        /// So a Bluetooth map in a group whose Wired map has product ID 5 returns 5. Otherwise it
        /// parses the map's own ProductId, giving 0 on failure.
        /// </summary>
        private int ResolveSettingsProductId(DeviceMap m)
        {
            if (m.MergeTransports && !string.IsNullOrEmpty(m.Name)
                && _settingsProductIdByName.TryGetValue(m.Name.ToUpper(), out var sid))
                return sid;
            return int.TryParse(m.ProductId, out var pid) ? pid : 0;
        }

        /// <summary>
        /// Same rule as ResolveSettingsProductId, applied to the vendor ID through
        /// _settingsVendorIdByName.
        /// </summary>
        private int ResolveSettingsVendorId(DeviceMap m)
        {
            if (m.MergeTransports && !string.IsNullOrEmpty(m.Name)
                && _settingsVendorIdByName.TryGetValue(m.Name.ToUpper(), out var vid))
                return vid;
            return int.TryParse(m.VendorId, out var v) ? v : 0;
        }
    }
}
