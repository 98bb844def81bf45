using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.CustomEvents
{
    /// <summary>
    /// Raised with the full list of HID devices after any change, not only the one that changed.
    /// </summary>
    public class HidDeviceListChangedEventArgs : EventArgs
    {
        public HidDeviceListChangedEventArgs(IEnumerable<HidDeviceState> hidDevices)
        {
            HidDevices = hidDevices ?? throw new ArgumentNullException(nameof(hidDevices));
        }

        public IEnumerable<HidDeviceState> HidDevices { get; }
    }
}
