/*
 * Routes each volume slider's fraction to the matching output or microphone setting on the view
 * model. When the DataContext is not a DeviceDetailsViewModel, or that setting is null, the
 * fraction is dropped.
 */
using Avalonia.Controls;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class AudioSectionView : UserControl
{
    public AudioSectionView()
    {
        InitializeComponent();
    }

    private void OnOutputVolumeFractionChanged(object? sender, double fraction) =>
        (DataContext as DeviceDetailsViewModel)?.OutputVolumeSetting?.SetSliderFromFraction(fraction);

    private void OnMicrophoneVolumeFractionChanged(object? sender, double fraction) =>
        (DataContext as DeviceDetailsViewModel)?.MicrophoneVolumeSetting?.SetSliderFromFraction(fraction);
}
