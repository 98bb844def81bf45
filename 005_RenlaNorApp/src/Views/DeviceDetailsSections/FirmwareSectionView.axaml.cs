/*
 * Code-behind for the firmware section; it only loads its markup.
 */
namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class FirmwareSectionView : Avalonia.Controls.UserControl
{
    public FirmwareSectionView()
    {
        InitializeComponent(true);
    }
}
