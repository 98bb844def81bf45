/*
 * View model for a device card, offering an add-device command and a DeviceAdded event that hands
 * listeners a DeviceRecord.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;

namespace RenlaNor.App.ViewModels;

public partial class AddDeviceCardViewModel : ViewModelBase
{
    public event Action<DeviceRecord>? DeviceAdded;

    /// <summary>
    /// The toolkit generates an AddDeviceCommand property from this private method, which is why
    /// the class must be partial.
    /// </summary>
    [RelayCommand]
    private void AddDevice()
    {
    }
}
