using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenlaNor.App.Views;

/// <summary>
/// Sign-up's nickname step. Confirm hands the typed nickname to the shell, which registers the
/// account and reports a refused nickname back through ShowError.
/// </summary>
public partial class ChooseNicknameView : UserControl
{
    public event Action<string>? NicknameChosen;

    public event Action? BackRequested;

    public ChooseNicknameView()
    {
        InitializeComponent();
        BackButton.Click += (_, _) => BackRequested?.Invoke();
        ConfirmButton.Click += OnConfirmClick;
        NicknameTextBox.TextChanged += (_, _) => ErrorText.IsVisible = false;
    }

    public void SetSuggestions(IReadOnlyList<string> nicknames)
    {
        SuggestionsList.ItemsSource = nicknames;
        NicknameTextBox.Text = nicknames.FirstOrDefault();
    }

    /// <summary>While busy the confirm button is off, so one registration runs at a time.</summary>
    public bool IsBusy
    {
        get => !ConfirmButton.IsEnabled;
        set => ConfirmButton.IsEnabled = !value;
    }

    public void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void OnSuggestionClick(object? sender, RoutedEventArgs e) =>
        NicknameTextBox.Text = (sender as Button)?.Content as string;

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        var nickname = NicknameTextBox.Text?.Trim();
        if (!string.IsNullOrEmpty(nickname))
            NicknameChosen?.Invoke(nickname);
    }
}
