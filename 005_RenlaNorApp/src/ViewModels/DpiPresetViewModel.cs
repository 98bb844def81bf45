/*
 * Holds one DPI stage for display and selection. Its colour is fixed at construction, while its
 * value, index and removability can change through internal setters. SelectCommand hands this
 * instance to the owner's callback.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using RenlaNor.GrpcDependencies.Device;
namespace RenlaNor.App.ViewModels;

public class DpiPresetViewModel : ViewModelBase
{
    private bool _isSelected;
    private int _dpiValue;
    private int _stageIndex;
    private bool _canRemove;

    public int StageIndex
    {
        get => _stageIndex;
        internal set { if (SetProperty(ref _stageIndex, value)) { OnPropertyChanged(nameof(SlotNumber)); } }
    }
    /// <summary>
    /// SlotNumber is one-based for display, so stage index 0 shows as slot 1.
    /// </summary>
    public int SlotNumber => StageIndex + 1;
    public int DpiValue
    {
        get => _dpiValue;
        internal set { if (SetProperty(ref _dpiValue, value)) { OnPropertyChanged(nameof(Label)); } }
    }
    public bool CanRemove { get => _canRemove; internal set => SetProperty(ref _canRemove, value); }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }
    /// <summary>
    /// Each channel becomes two uppercase hex digits; R=255, G=0, B=128 gives "#FF0080".
    /// </summary>
    public string HexColor => $"#{R:X2}{G:X2}{B:X2}";
    public string Label => $"{DpiValue}";
    public bool IsInteractive { get; }
    public IRelayCommand SelectCommand { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public DpiPresetViewModel(
        int stageIndex,
        int dpiValue,
        byte r,
        byte g,
        byte b,
        Action<DpiPresetViewModel> onActivate,
        bool isInteractive = false)
    {
        // StageIndex goes through its setter, which also raises SlotNumber, while the DPI value is
        // stored directly.
        StageIndex = stageIndex;
        _dpiValue = dpiValue;
        R = r;
        G = g;
        B = b;
        IsInteractive = isInteractive;
        SelectCommand = new RelayCommand(() => onActivate(this));
    }

    /// <summary>Rebinds this instance to the persisted DPI value for its
    /// unchanged stage index.</summary>
    internal void UpdateFromPersisted(int dpiValue)
    {
        // The value goes through the setter, so Label is notified when it changes.
        DpiValue = dpiValue;
    }
}
