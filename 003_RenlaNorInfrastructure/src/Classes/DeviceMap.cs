namespace RenlaNor.Infrastructure.Classes
{
    /// <summary>
    /// One catalogue entry: a supported device with its ids (decimal strings, as HidSharp reports
    /// them), art, capabilities and factory defaults. Settable so it binds from configuration.
    /// </summary>
    public class DeviceMap
    {
        public string Name { get; set; } = string.Empty;

        public string? ProductName { get; set; }

        public string? DeviceName { get; set; }

        public string? DisplayName { get; set; }

        public string? DeviceType { get; set; }

        public string? CardType { get; set; }

        /// <summary>
        /// "Wired", "Dongle2_4G" or "Bluetooth".
        /// </summary>
        public string? ConnectionType { get; set; }

        public string? ImagePath { get; set; }

        public string? RgbImagePath { get; set; }

        public string? AudioVolumeTarget { get; set; }

        public string ProductId { get; set; } = string.Empty;

        public string VendorId { get; set; } = string.Empty;

        public bool HasBluetooth { get; set; }

        public bool MergeTransports { get; set; }

        public bool SupportsRgb { get; set; }

        public bool SupportsButtonRemap { get; set; }

        public bool SupportsMacros { get; set; }

        public bool SupportsActuation { get; set; }

        public bool SupportsExtendedKeys { get; set; }

        public bool SupportsConfiguration { get; set; }

        public bool SupportsBattery { get; set; }

        public double? ImageScale { get; set; }

        public double? KeyOverlayArtDim { get; set; }

        public int? DpiMin { get; set; }

        public int? DpiMax { get; set; }

        public int? DpiStep { get; set; }

        public int? DpiSlotMin { get; set; }

        public int? DpiSlotMax { get; set; }

        /// <summary>
        /// The vendor command that asks the device for its battery level; null when it has none.
        /// </summary>
        public int? BatteryCommand { get; set; }

        public List<string>? SupportedMouseSettings { get; set; }

        public List<string>? SupportedAudioSettings { get; set; }

        public List<int>? DpiStages { get; set; }

        public List<Hotspot>? Hotspots { get; set; }

        public MacroLimits? Macros { get; set; }

        public DefaultSettings? Defaults { get; set; }

        /// <summary>
        /// A button callout on the device art: where the button sits and where its label goes.
        /// </summary>
        public class Hotspot
        {
            public string Id { get; set; } = string.Empty;

            public double ButtonX { get; set; }

            public double ButtonY { get; set; }

            public double TargetX { get; set; }

            public double TargetY { get; set; }

            public string? LabelSide { get; set; }

            public bool Disabled { get; set; }
        }

        public class MacroLimits
        {
            public int? MaxDelayMs { get; set; }

            public int? MaxRepetitions { get; set; }
        }

        public class DefaultSettings
        {
            public int? Dpi { get; set; }

            public int? ReportRateHz { get; set; }

            public int? ButtonDebounceMs { get; set; }

            public int? LiftOffDistanceMm { get; set; }

            public bool? RgbEnabled { get; set; }

            public string? RgbEffect { get; set; }

            public string? RgbColorHex { get; set; }

            public int? RgbBrightness { get; set; }

            public int? RgbSpeed { get; set; }
        }
    }
}
