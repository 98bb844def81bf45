/*
 * Code-behind for a welcome screen with sign-in and sign-up tabs. It relays a WelcomeViewModel's
 * events outward and hand-paints field borders, slanted tab shapes and attempt indicators. When
 * the DataContext changes, handlers move from the old view model to the new one and the attempts
 * layout and slot fills are synced at once; after that, the view model's PropertyChanged drives
 * the same syncs plus border and password-visibility updates. Text-change and pointer handlers
 * read a border's current brush before changing it, so ErrorBrush stays until UpdateBorder or
 * SetBorderFocused replaces it. On detach the view stops listening for property changes and
 * disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RenlaNor.App.Models;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views;

public partial class WelcomeView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to; it is kept so OnDataContextChanged can unhook the
    /// previous one after DataContext already points at the new one.
    /// </summary>
    private WelcomeViewModel? _vm;

    /// <summary>
    /// Handlers below dereference this with !, so a WelcomeViewModel DataContext must be set before
    /// focus, pointer or public calls arrive.
    /// </summary>
    private WelcomeViewModel? Vm => _vm;

    /// <summary>
    /// Horizontal offset that pushes a tab's top-left corner right and pulls its bottom-right
    /// corner left, turning the tab into a parallelogram.
    /// </summary>
    private const double TabSlant = 15;

    /// <summary>
    /// Starts empty and is filled in the constructor, where index i is AttemptSlot(i+1).
    /// </summary>
    private Path[] _attemptSlots = Array.Empty<Path>();

    /// <summary>
    /// These events re-raise the view model's events of the same names, so hosts subscribe to the
    /// view and keep receiving them across DataContext swaps.
    /// </summary>
    public event Action<LegalDocument>? AgreementTermsRequested;

    public event Action? GuestContinueRequested;

    public event Action? SignInSucceeded;

    public event Action<IReadOnlyList<string>>? SignUpSucceeded;

    public WelcomeView()
    {
        InitializeComponent();
        // Has to run after InitializeComponent, which assigns the named slot controls; the array
        // order sets which slot fills first.
        _attemptSlots = new[] { AttemptSlot1, AttemptSlot2, AttemptSlot3, AttemptSlot4, AttemptSlot5, AttemptSlot6, AttemptSlot7, AttemptSlot8, AttemptSlot9, AttemptSlot10 };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unhooks the previous view model first; otherwise it would keep raising forwarded events
        // and property changes into this view.
        if (_vm is not null)
        {
            _vm.AgreementTermsRequested -= ForwardAgreementTermsRequested;
            _vm.GuestContinueRequested -= ForwardGuestContinueRequested;
            _vm.SignInSucceeded -= ForwardSignInSucceeded;
            _vm.SignUpSucceeded -= ForwardSignUpSucceeded;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        // The as-cast yields null for any other DataContext type, which leaves the view unhooked.
        _vm = DataContext as WelcomeViewModel;

        if (_vm is not null)
        {
            _vm.AgreementTermsRequested += ForwardAgreementTermsRequested;
            _vm.GuestContinueRequested += ForwardGuestContinueRequested;
            _vm.SignInSucceeded += ForwardSignInSucceeded;
            _vm.SignUpSucceeded += ForwardSignUpSucceeded;
            _vm.PropertyChanged += OnVmPropertyChanged;
            // Initial sync is needed because PropertyChanged only reports later changes.
            SyncAttemptsLayout();
            SyncAttemptSlots();
        }
    }

    private void SyncAttemptsLayout()
    {
        if (_vm is null)
        {
            return;
        }

        // While the attempts block is hidden, a 100-unit top margin on the sign-in email border
        // takes up the space it would use.
        SignInEmailBorder.Margin = _vm.AttemptsBlockVisible
            ? new Avalonia.Thickness(0)
            : new Avalonia.Thickness(0, 100, 0, 0);
    }

    private void SyncAttemptSlots()
    {
        if (_vm is null)
        {
            return;
        }

        for (var i = 0; i < _attemptSlots.Length; i++)
        {
            // Fills the first UsedAttempts slots with the used brush, e.g. UsedAttempts 3 colours
            // slots 0–2 used and 3–9 free; 10 or more marks all ten, and 0 marks none.
            _attemptSlots[i].Fill = i < _vm.UsedAttempts ? AttemptUsedBrush : AttemptFreeBrush;
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            // The view model is disposed here as well as unsubscribed, so its lifetime ends with
            // this view's detachment.
            _vm.Dispose();
        }

        base.OnDetachedFromVisualTree(e);
    }

    private void ForwardAgreementTermsRequested(LegalDocument document) =>
        AgreementTermsRequested?.Invoke(document);

    private void ForwardGuestContinueRequested() => GuestContinueRequested?.Invoke();

    private void ForwardSignInSucceeded() => SignInSucceeded?.Invoke();

    private void ForwardSignUpSucceeded(IReadOnlyList<string> nicknames) =>
        SignUpSucceeded?.Invoke(nicknames);

    /// <summary>
    /// The tab shapes are rebuilt on every resize so the slant tracks the button's current width.
    /// </summary>
    private void OnSignInTabButtonSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
        => UpdateTabPolygons(e.NewSize.Width, SignInTabBg, SignInTabHoverBg);

    private void OnSignUpTabButtonSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
        => UpdateTabPolygons(e.NewSize.Width, SignUpTabBg, SignUpTabHoverBg);

    private static void UpdateTabPolygons(double width, Polygon background, Polygon hover)
    {
        // Skips an unmeasured width rather than building a shape with no extent.
        if (width <= 0)
        {
            return;
        }

        // Bottom-left, slanted top-left, top-right, slanted bottom-right at a fixed height of 56;
        // e.g. width 120 gives (0,56), (15,0), (120,0), (105,56).
        var points = new AvaloniaList<Point>
        {
            new(0, 56),
            new(TabSlant, 0),
            new(width, 0),
            new(width - TabSlant, 56)
        };

        background.Points = points;
        // The hover polygon gets its own copy so the two shapes don't share one points collection.
        hover.Points = new AvaloniaList<Avalonia.Point>(points);
    }

    private void OnSignInTabPointerEntered(object? sender, PointerEventArgs e)
    {
        // Hover highlight applies only to the inactive tab: the sign-in tab lights up only while
        // sign-up is selected.
        if (!Vm!.IsSignIn)
        {
            SignInTabHoverBg.IsVisible = true;
            SignInTabText.Foreground = HoverTextBrush;
        }
    }

    private void OnSignInTabPointerExited(object? sender, PointerEventArgs e)
    {
        // Exit resets unconditionally, which is harmless when no highlight was shown.
        SignInTabHoverBg.IsVisible = false;
        SignInTabText.Foreground = DefaultTextBrush;
    }

    private void OnSignUpTabPointerEntered(object? sender, PointerEventArgs e)
    {
        if (Vm!.IsSignIn)
        {
            SignUpTabHoverBg.IsVisible = true;
            SignUpTabText.Foreground = HoverTextBrush;
        }
    }

    private void OnSignUpTabPointerExited(object? sender, PointerEventArgs e)
    {
        SignUpTabHoverBg.IsVisible = false;
        SignUpTabText.Foreground = DefaultTextBrush;
    }

    private void OnEmailLostFocus(object? sender, RoutedEventArgs e)
    {
        // One handler serves both email boxes; any sender other than the sign-in box is treated as
        // the sign-up box.
        if (sender == SignInEmailTextBox)
        {
            // Validation runs before the redraw so the error flags read by UpdateBorder are
            // current. A credentials error also marks the email field red.
            Vm!.ValidateSignInEmailCommand.Execute(null);
            UpdateBorder(SignInEmailBorder, Vm.SignInEmailError || Vm.SignInCredentialsError, SignInEmailTextBox.Text);
        }
        else
        {
            Vm!.ValidateSignUpEmailCommand.Execute(null);
            UpdateBorder(SignUpEmailBorder, Vm.SignUpEmailError, SignUpEmailTextBox.Text);
        }
    }

    private void OnEmailGotFocus(object? sender, RoutedEventArgs e)
    {
        if (sender == SignInEmailTextBox)
        {
            // Both sign-in errors are cleared because a credentials error is shown on the email
            // and password fields alike.
            Vm!.ClearSignInEmailErrorCommand.Execute(null);
            Vm.ClearSignInPasswordErrorCommand.Execute(null);
            SetBorderFocused(SignInEmailBorder);
        }
        else
        {
            Vm!.ClearSignUpEmailErrorCommand.Execute(null);
            SetBorderFocused(SignUpEmailBorder);
        }
    }

    private void OnSignUpPasswordLostFocus(object? sender, RoutedEventArgs e)
    {
        Vm!.ValidateSignUpPasswordCommand.Execute(null);
        UpdateBorder(SignUpPasswordBorder, Vm.SignUpPasswordError, SignUpPasswordTextBox.Text);
    }

    private void OnSignUpPasswordGotFocus(object? sender, RoutedEventArgs e)
    {
        Vm!.ClearSignUpPasswordErrorCommand.Execute(null);
        SetBorderFocused(SignUpPasswordBorder);
    }

    private void OnSignInPasswordGotFocus(object? sender, RoutedEventArgs e)
    {
        Vm!.ClearSignInPasswordErrorCommand.Execute(null);
        SetBorderFocused(SignInPasswordBorder);
    }

    /// <summary>
    /// The sign-in password has no validate command; losing focus only redraws both sign-in borders
    /// from the current error flags.
    /// </summary>
    private void OnSignInPasswordLostFocus(object? sender, RoutedEventArgs e)
    {
        UpdateBorder(SignInPasswordBorder, Vm!.SignInCredentialsError, SignInPasswordTextBox.Text);
        UpdateBorder(SignInEmailBorder, Vm.SignInEmailError || Vm.SignInCredentialsError, SignInEmailTextBox.Text);
    }

    /// <summary>
    /// Lets a host switch to the sign-up tab through the view model's command rather than touching
    /// controls.
    /// </summary>
    public void ShowSignUpTab() => Vm!.SignUpTabCommand.Execute(null);

    /// <summary>
    /// Maps each watched property to its visual update; other property names are ignored.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(WelcomeViewModel.SignInEmailError):
                UpdateBorder(SignInEmailBorder, Vm!.SignInEmailError || Vm.SignInCredentialsError, SignInEmailTextBox.Text);
                break;
            case nameof(WelcomeViewModel.SignInCredentialsError):
                UpdateBorder(SignInPasswordBorder, Vm!.SignInCredentialsError, SignInPasswordTextBox.Text);
                UpdateBorder(SignInEmailBorder, Vm.SignInEmailError || Vm.SignInCredentialsError, SignInEmailTextBox.Text);
                break;
            case nameof(WelcomeViewModel.SignUpEmailError):
                UpdateBorder(SignUpEmailBorder, Vm!.SignUpEmailError, SignUpEmailTextBox.Text);
                break;
            case nameof(WelcomeViewModel.SignUpPasswordError):
                UpdateBorder(SignUpPasswordBorder, Vm!.SignUpPasswordError, SignUpPasswordTextBox.Text);
                break;
            case nameof(WelcomeViewModel.AttemptsBlockVisible):
                SyncAttemptsLayout();
                break;
            case nameof(WelcomeViewModel.IsSignInPasswordVisible):
                // '\0' shows the text as typed and '•' masks it; the on/off icons swap to match.
                SignInPasswordTextBox.PasswordChar = Vm!.IsSignInPasswordVisible ? '\0' : '•';
                SignInVisibilityOffIcon.IsVisible = !Vm.IsSignInPasswordVisible;
                SignInVisibilityOnIcon.IsVisible = Vm.IsSignInPasswordVisible;
                break;
            case nameof(WelcomeViewModel.IsSignUpPasswordVisible):
                SignUpPasswordTextBox.PasswordChar = Vm!.IsSignUpPasswordVisible ? '\0' : '•';
                SignUpVisibilityOffIcon.IsVisible = !Vm.IsSignUpPasswordVisible;
                SignUpVisibilityOnIcon.IsVisible = Vm.IsSignUpPasswordVisible;
                break;
            case nameof(WelcomeViewModel.UsedAttempts):
                SyncAttemptSlots();
                break;
        }
    }

    /// <summary>
    /// An error gives ErrorBrush at thickness 2; otherwise thickness 1 with FocusBorderBrush if
    /// text is present, else NormalBorderBrush. e.g. no error and text "a" gives FocusBorderBrush
    /// at 1.
    /// </summary>
    private static void UpdateBorder(Border border, bool hasError, string? text = null)
    {
        if (hasError)
        {
            border.BorderBrush = ErrorBrush;
            border.BorderThickness = new Thickness(2);
        }
        else
        {
            border.BorderBrush = !string.IsNullOrEmpty(text) ? FocusBorderBrush : NormalBorderBrush;
            border.BorderThickness = new Thickness(1);
        }
    }

    private void OnSignInEmailTextChanged(object? sender, TextChangedEventArgs e)
        => UpdateBorderOnTextChanged(SignInEmailBorder, SignInEmailTextBox);

    private void OnSignInPasswordTextChanged(object? sender, TextChangedEventArgs e)
        => UpdateBorderOnTextChanged(SignInPasswordBorder, SignInPasswordTextBox);

    private void OnSignUpEmailTextChanged(object? sender, TextChangedEventArgs e)
        => UpdateBorderOnTextChanged(SignUpEmailBorder, SignUpEmailTextBox);

    private void OnSignUpPasswordTextChanged(object? sender, TextChangedEventArgs e)
        => UpdateBorderOnTextChanged(SignUpPasswordBorder, SignUpPasswordTextBox);

    private static void UpdateBorderOnTextChanged(Border border, TextBox textBox)
    {
        // An error border survives typing; only UpdateBorder or SetBorderFocused can replace it.
        // Thickness is never changed here.
        if (border.BorderBrush == ErrorBrush)
        {
            return;
        }

        if (!string.IsNullOrEmpty(textBox.Text))
        {
            border.BorderBrush = FocusBorderBrush;
        }
        else if (!textBox.IsFocused)
        {
            border.BorderBrush = NormalBorderBrush;
        }
    }

    /// <summary>
    /// Overrides any error brush, so callers clear the view model's error flags before calling
    /// this.
    /// </summary>
    private static void SetBorderFocused(Border border)
    {
        border.BorderBrush = FocusBorderBrush;
        border.BorderThickness = new Thickness(2);
    }

    private void OnBorderPointerEntered(object? sender, PointerEventArgs e)
    {
        // Hover never hides an error colour.
        if (sender is Border border && border.BorderBrush != ErrorBrush)
        {
            border.BorderBrush = HoverBorderBrush;
        }
    }

    private void OnBorderPointerExited(object? sender, PointerEventArgs e)
    {
        // Only undoes a hover still in place; it restores the focus brush if the box is focused or
        // holds text, otherwise the normal brush.
        if (sender is Border border && border.BorderBrush == HoverBorderBrush)
        {
            var textBox = GetTextBoxForBorder(border);
            border.BorderBrush = textBox?.IsFocused == true || !string.IsNullOrEmpty(textBox?.Text)
                ? FocusBorderBrush
                : NormalBorderBrush;
        }
    }

    /// <summary>
    /// A border not listed here yields null, which the exit handler treats as unfocused and empty.
    /// </summary>
    private TextBox? GetTextBoxForBorder(Border border)
    {
        if (border == SignInEmailBorder) return SignInEmailTextBox;
        if (border == SignInPasswordBorder) return SignInPasswordTextBox;
        if (border == SignUpEmailBorder) return SignUpEmailTextBox;
        if (border == SignUpPasswordBorder) return SignUpPasswordTextBox;
        return null;
    }
}
