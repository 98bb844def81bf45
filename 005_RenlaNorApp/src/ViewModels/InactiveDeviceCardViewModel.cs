/*
 * Card view model for an inactive device, adding a settable IsDouble flag.
 */
namespace RenlaNor.App.ViewModels;

public class InactiveDeviceCardViewModel : DeviceCardViewModel
{
    public bool IsDouble { get; set; }
}
