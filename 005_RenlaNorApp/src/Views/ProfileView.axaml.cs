/*
 * Code-behind for the profile screen that keeps the country and date-of-birth picker controls in
 * two-way sync with the view model's User, moves keyboard focus into edit boxes when the view
 * model opens them, and maps sidebar hover and tap events onto view-model state and commands. The
 * attached view model is cached in _vm, and its handlers are moved whenever DataContext changes,
 * so every handler here reads whichever view model is current. Picker selections flow into User,
 * and User property changes flow back into the pickers. Avatar clicks open a single-file picker
 * and pass the chosen local path to the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// Tracks the view model the handlers are attached to, so they can be detached from this exact
    /// instance later.
    /// </summary>
    private ProfileViewModel? _vm;

    public ProfileView()
    {
        InitializeComponent();
        var closeTabScope = new NameScope();
        CloseTabButton.Content = BuildCloseTab(closeTabScope);
        // The close-tab content built in code gets its own name scope, so names inside it resolve
        // there and not in this view's scope.
        NameScope.SetNameScope((Avalonia.StyledElement)CloseTabButton.Content, closeTabScope);

        var picker = this.FindControl<Common.Controls.CountrySelectView>("CountrySelect");
        if (picker is not null)
            picker.CountrySelected += OnCountrySelected;

        var datePicker = this.FindControl<Common.Controls.DatePickerView>("DateOfBirthPicker");
        if (datePicker is not null)
            datePicker.DateSelected += OnDateOfBirthSelected;
    }

    public event System.Action? BackRequested;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detach from the previous view model first, so a replaced one stops calling into this
        // view and handlers are never attached twice.
        if (_vm is not null)
        {
            _vm.BackRequested -= OnVmBackRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.User.PropertyChanged -= OnUserPropertyChanged;
        }

        // Any DataContext that is not a ProfileViewModel leaves _vm null, which turns every
        // handler below into a no-op.
        _vm = DataContext as ProfileViewModel;

        if (_vm is not null)
        {
            _vm.BackRequested += OnVmBackRequested;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.User.PropertyChanged += OnUserPropertyChanged;

            // Sync picker to current value when the VM is (re)attached.
            SyncCountrySelection();
            SyncDateOfBirthSelection();
        }
    }

    /// <summary>
    /// Detaching here stops the view model from keeping this unloaded view alive through its event
    /// lists.
    /// </summary>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);

        if (_vm is not null)
        {
            _vm.BackRequested -= OnVmBackRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.User.PropertyChanged -= OnUserPropertyChanged;
        }
    }

    private void OnUserPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Country and DateOfBirth are mirrored into pickers, and changes to other User
        // properties are ignored.
        switch (e.PropertyName)
        {
            case "Country":
                SyncCountrySelection();
                break;
            case "DateOfBirth":
                SyncDateOfBirthSelection();
                break;
        }
    }

    private void SyncCountrySelection()
    {
        var picker = this.FindControl<Common.Controls.CountrySelectView>("CountrySelect");
        // A null view model passes null, so the picker is asked to show no selection.
        picker?.SetSelectedCountry(_vm?.User.Country);
    }

    private void SyncDateOfBirthSelection()
    {
        var picker = this.FindControl<Common.Controls.DatePickerView>("DateOfBirthPicker");
        picker?.SetSelectedDate(_vm?.User.DateOfBirth);
    }

    private void OnCountrySelected(string country)
    {
        if (_vm is null) return;

        // Avoid a redundant write when the value is unchanged.
        if (string.Equals(_vm.User.Country, country, System.StringComparison.Ordinal))
            return;

        _vm.User.Country = country;
    }

    private void OnDateOfBirthSelected(System.DateOnly date)
    {
        if (_vm is null) return;

        // Avoid a redundant write when the value is unchanged.
        if (_vm.User.DateOfBirth == date)
            return;

        _vm.User.DateOfBirth = date;
    }

    private void OnVmBackRequested() => BackRequested?.Invoke();

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null) return;

        // Focus moves only when a flag turns true, and closing an editor leaves focus where it is.
        if (e.PropertyName == nameof(ProfileViewModel.IsEditNicknameOpen))
        {
            // Background priority queues the focus call behind pending higher-priority work, such
            // as the layout changes that follow the flag.
            if (_vm.IsEditNicknameOpen)
                Dispatcher.UIThread.InvokeAsync(
                    () => this.FindControl<TextBox>("NicknameTextBox")?.Focus(),
                    DispatcherPriority.Background);
        }
        else if (e.PropertyName == nameof(ProfileViewModel.IsEditEmailOpen))
        {
            if (_vm.IsEditEmailOpen)
                Dispatcher.UIThread.InvokeAsync(
                    () => this.FindControl<TextBox>("EmailTextBox")?.Focus(),
                    DispatcherPriority.Background);
        }
        else if (e.PropertyName == nameof(ProfileViewModel.IsNicknameFieldActive))
        {
            if (_vm.IsNicknameFieldActive)
                Dispatcher.UIThread.InvokeAsync(
                    () => this.FindControl<TextBox>("NicknameTextBox")?.Focus(),
                    DispatcherPriority.Background);
        }
    }

    private void OnSuggestionClick(object? sender, RoutedEventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            NicknameTextBox.Focus();
            // Places the caret after the last character. Null text gives index 0.
            NicknameTextBox.CaretIndex = NicknameTextBox.Text?.Length ?? 0;
        }, DispatcherPriority.Background);
    }

    private void OnNicknameFieldBorderPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Comparing to false is not true when _vm is null, so a missing view model skips the
        // command. It also runs only while the field is inactive.
        if (_vm?.IsNicknameFieldActive == false)
            _vm.ActivateNicknameFieldCommand.Execute(null);
    }

    // --- HoveredSection tracks the hovered sidebar nav item -------------------
    private void OnAccountPointerEntered(object? sender, PointerEventArgs e)
    {
        if (_vm is not null)
            _vm.HoveredSection = ProfileSection.Account;
    }

    private void OnSecurityPointerEntered(object? sender, PointerEventArgs e)
    {
        if (_vm is not null)
            _vm.HoveredSection = ProfileSection.Security;
    }

    private void OnAccountTapped(object? sender, TappedEventArgs e) => _vm?.ShowSectionCommand.Execute(ProfileSection.Account);

    private void OnSecurityTapped(object? sender, TappedEventArgs e) => _vm?.ShowSectionCommand.Execute(ProfileSection.Security);

    private void OnNavItemPointerExited(object? sender, PointerEventArgs e)
    {
        // Leaving either nav item clears the hover, so no section stays highlighted after the
        // pointer moves away.
        if (_vm is not null)
            _vm.HoveredSection = null;
    }

    // --- Avatar file picker ---------------------------------------------------
    private async void OnAvatarButtonClick(object? sender, RoutedEventArgs e)
    {
        // Because this is async void, exceptions from the picker or SetAvatarFromFileAsync are not
        // returned to the caller.
        if (_vm is null) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null) return;

        var filePickerFileType = new FilePickerFileType(LocalizationManager.GetString("ProfileView_FilePicker_Images"))
        {
            Patterns = Constants.AllowedExtensions
        };

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LocalizationManager.GetString("ProfileView_FilePicker_Title"),
            AllowMultiple = false,
            FileTypeFilter = [filePickerFileType]
        });

        // A cancelled dialog returns an empty list, and nothing changes.
        if (files.Count == 0) return;

        var uri = files[0].Path;
        // Only absolute file URIs carry a usable LocalPath. Any other storage URI is dropped
        // instead of being passed on as a bogus path.
        if (!uri.IsAbsoluteUri || !uri.IsFile) return;

        await _vm.SetAvatarFromFileAsync(uri.LocalPath);
    }
}
