/*
 * Describes one polling-rate choice with its label, such as "1000 Hz", and a command that reports
 * this option to its owner.
 */
namespace RenlaNor.App.ViewModels;

public class PollingRateOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    public int Hz { get; }
    public string Label { get; }

    public CommunityToolkit.Mvvm.Input.IRelayCommand SelectCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public PollingRateOptionViewModel(int hz, Action<PollingRateOptionViewModel> onSelect)
    {
        Hz = hz;
        Label = $"{hz} Hz";
        // The command only passes this option to the callback; IsSelected is left for the owner to
        // set.
        SelectCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => onSelect(this));
    }
}
