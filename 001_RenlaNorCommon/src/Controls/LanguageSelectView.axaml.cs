/*
 * A dropdown language picker whose frame comes from XAML and whose rows are built in code. The
 * constructor loads the markup, creates one button row per entry in the static Languages list and
 * shows the current choice in a header. Clicking the header toggles the overlay, the dismiss
 * layer, the border thickness and the arrow icons together. While the list is open, a top-level
 * pointer handler closes it on presses outside it. Picking a row stores its index, closes the
 * list, rebuilds the header and raises LanguageSelected, whereas SetSelectedLanguage changes the
 * selection from outside without raising that event.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using RenlaNor.Common.Localization;

namespace RenlaNor.Common.Controls;

public partial class LanguageSelectView : UserControl
{
    /// <summary>
    /// Index into Languages of the current choice; it starts at 0, so the first entry is shown
    /// until SetSelectedLanguage or a click changes it.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// Filled in parallel with _checkIcons by BuildItems in Languages order, so index i names the
    /// same row in both lists and in Languages.
    /// </summary>
    private readonly List<Button> _itemButtons;
    private readonly List<SvgImageView> _checkIcons;
    /// <summary>
    /// Set to CloseDropdownIfOpen at the end of the constructor; OnItemSelected calls it so that a
    /// choice also detaches the top-level pointer handler.
    /// </summary>
    private Action? _closeDropdown;

    /// <summary>
    /// The order of this list defines every index the control uses; SetSelectedLanguage matches
    /// codes against it ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new()
        {
            Code = LocalizationConstants.EnglishLanguageCode,
            DisplayName = "English",
            FlagIconUri = "avares://RenlaNor.Common/Assets/Icons/icon-american.png"
        },
        new()
        {
            Code = LocalizationConstants.UkrainianLanguageCode,
            DisplayName = "Українська",
            FlagIconUri = "avares://RenlaNor.Common/Assets/Icons/icon-ukraine.png"
        }
    ];

    /// <summary>
    /// Raised only from OnItemSelected, that is, on a user click, with the chosen language's Code.
    /// </summary>
    public event Action<string>? LanguageSelected;

    /// <summary>
    /// When true, the control's own Height becomes 174 while open so the list takes layout space;
    /// closing sets it back to NaN, meaning automatic size.
    /// </summary>
    public bool ExpandDropdownInLayout
    {
        get;
        set;
    }

    public LanguageSelectView()
    {
        _itemButtons = [];
        _checkIcons = [];

        // Must precede the FindControl calls, because the named controls exist only once the
        // markup has been loaded.
        InitializeComponent();

        var headerBtn = this.FindControl<Button>("LanguageHeaderButton")!;
        headerBtn.Theme = BuildFlatButtonTheme();

        var overlay = this.FindControl<Panel>("LanguageDropdownOverlay")!;
        var dismissOverlay = this.FindControl<Border>("LanguageDismissOverlay")!;
        var container = this.FindControl<Border>("LanguageContainer")!;
        var itemsStack = this.FindControl<StackPanel>("LanguageItemsStack")!;

        BuildItems(itemsStack);
        // With _selectedIndex still 0, the header first shows the first entry of Languages.
        UpdateHeader(_selectedIndex);

        headerBtn.Click += (_, _) =>
        {
            // The open state is read from the overlay's visibility rather than a separate flag, so
            // a close done by HideDropdown keeps this toggle in step.
            var open = !overlay.IsVisible;
            overlay.IsVisible = open;
            if (ExpandDropdownInLayout)
            {
                Height = open ? 174 : double.NaN;
            }

            dismissOverlay.IsVisible = open;
            container.BorderThickness = new Avalonia.Thickness(open ? 2 : 1);
            var arrowDown = this.FindControl<Control>("LanguageArrowDownIcon")!;
            var arrowUp = this.FindControl<Control>("LanguageArrowUpIcon")!;
            arrowDown.IsVisible = !open;
            arrowUp.IsVisible = open;
            if (open)
            {
                // OnItemSelected does not repaint rows, so the selected tint and check icon are
                // brought up to date each time the list is shown.
                RefreshItemHighlights();
                var topLevel = TopLevel.GetTopLevel(this);
                // With handledEventsToo false, presses already handled on the way, such as clicks
                // consumed by buttons, do not reach the handler.
                topLevel?.AddHandler(InputElement.PointerPressedEvent,
                    TopLevelPointerPressedHandler,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    handledEventsToo: false);
            }
        };

        // The dismiss layer is shown only while open and turns a press on it into a full close.
        dismissOverlay.PointerPressed += (_, _) =>
        {
            CloseDropdownIfOpen();
        };

        _closeDropdown = CloseDropdownIfOpen;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Ignores presses while closed and presses inside the overlay, and hides the list for any
    /// other press. For example, with a 200×120 overlay a press at (-5, 30) lies outside and closes
    /// it.
    /// </summary>
    private void TopLevelPointerPressedHandler(object? sender, PointerPressedEventArgs e)
    {
        var overlay = this.FindControl<Panel>("LanguageDropdownOverlay")!;
        if (!overlay.IsVisible)
        {
            return;
        }

        var point = e.GetPosition(overlay);
        // The rectangle starts at the origin because GetPosition already returns coordinates
        // relative to the overlay.
        var bounds = new Avalonia.Rect(overlay.Bounds.Size);
        if (bounds.Contains(point))
        {
            return;
        }

        HideDropdown();
    }

    /// <summary>
    /// Puts back every visual piece the header click changes into its closed state; the top-level
    /// pointer handler is left attached.
    /// </summary>
    private void HideDropdown()
    {
        var overlay = this.FindControl<Panel>("LanguageDropdownOverlay")!;
        var dismissOverlay = this.FindControl<Border>("LanguageDismissOverlay")!;
        var container = this.FindControl<Border>("LanguageContainer")!;
        var arrowDown = this.FindControl<Control>("LanguageArrowDownIcon")!;
        var arrowUp = this.FindControl<Control>("LanguageArrowUpIcon")!;

        overlay.IsVisible = false;
        if (ExpandDropdownInLayout)
        {
            Height = double.NaN;
        }

        dismissOverlay.IsVisible = false;
        container.BorderThickness = new Avalonia.Thickness(1);
        arrowDown.IsVisible = true;
        arrowUp.IsVisible = false;
    }

    /// <summary>
    /// Hides the list and also detaches the top-level handler added when the list was opened.
    /// </summary>
    private void CloseDropdownIfOpen()
    {
        HideDropdown();

        TopLevel.GetTopLevel(this)?.RemoveHandler(InputElement.PointerPressedEvent, TopLevelPointerPressedHandler);
    }

    /// <summary>
    /// An unknown code leaves the selection, header and highlights unchanged; no event is raised in
    /// either case.
    /// </summary>
    public void SetSelectedLanguage(string languageCode)
    {
        var index = -1;
        for (var i = 0; i < Languages.Count; i++)
        {
            if (string.Equals(Languages[i].Code, languageCode, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return;
        }

        _selectedIndex = index;
        UpdateHeader(index);
        RefreshItemHighlights();
    }

    /// <summary>
    /// Each row is a button holding a two-column grid: the flag and name fill the left column, and
    /// a check icon, hidden at first, sits in the Auto-sized right column.
    /// </summary>
    private void BuildItems(StackPanel stack)
    {
        for (var i = 0; i < Languages.Count; i++)
        {
            var lang = Languages[i];
            // A per-iteration copy is needed because the lambdas below would otherwise all capture
            // the single loop variable and see its final value, Languages.Count.
            var index = i;

            var flag = new Image
            {
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Source = new Avalonia.Media.Imaging.Bitmap(
                    Avalonia.Platform.AssetLoader.Open(
                        new Uri(lang.FlagIconUri)))
            };

            var label = new TextBlock
            {
                Text = lang.DisplayName,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            var content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { flag, label }
            };

            var check = new SvgImageView
            {
                SourceUri = "avares://RenlaNor.Common/Assets/Icons/Check.svg",
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            };

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(content, 0);
            Grid.SetColumn(check, 1);
            row.Children.Add(content);
            row.Children.Add(check);

            var btn = new Button
            {
                Content = row,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Avalonia.Thickness(8, 0),
                Height = 40,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Theme = BuildFlatButtonTheme()
            };

            btn.Click += (_, _) => OnItemSelected(index);
            // The hover tint applies only to rows other than the selected one, so the selected
            // row's highlight brush is not overwritten on enter or exit.
            btn.PointerEntered += (_, _) =>
            {
                if (index != _selectedIndex)
                {
                    btn.Background = new SolidColorBrush(Color.Parse("#1E1A4C"));
                }
            };
            btn.PointerExited += (_, _) =>
            {
                if (index != _selectedIndex)
                {
                    btn.Background = Brushes.Transparent;
                }
            };

            _itemButtons.Add(btn);
            _checkIcons.Add(check);

            stack.Children.Add(btn);
        }
    }

    /// <summary>
    /// Replaces the Button template with a bare ContentPresenter bound to the button's Background,
    /// Content, Padding and content alignments. Only those properties affect drawing, so no default
    /// chrome or pointer-over visuals appear. Each call returns a new theme.
    /// </summary>
    private static Avalonia.Styling.ControlTheme BuildFlatButtonTheme()
    {
        var theme = new Avalonia.Styling.ControlTheme(typeof(Button));
        theme.Setters.Add(new Avalonia.Styling.Setter(
            TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Button>((btn, ns) =>
            {
                return new Avalonia.Controls.Presenters.ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty] =
                        btn[!!TemplatedControl.BackgroundProperty],
                    [!Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] =
                        btn[!!ContentControl.ContentProperty],
                    [!Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty] =
                        btn[!!TemplatedControl.PaddingProperty],
                    [!Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty] =
                        btn[!!ContentControl.HorizontalContentAlignmentProperty],
                    [!Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty] =
                        btn[!!ContentControl.VerticalContentAlignmentProperty]
                };
            })));
        return theme;
    }

    /// <summary>
    /// The selected row gets a translucent tint and a visible check; every other row gets a
    /// transparent background and a hidden check.
    /// </summary>
    private void RefreshItemHighlights()
    {
        for (var i = 0; i < _itemButtons.Count; i++)
        {
            var isSelected = i == _selectedIndex;
            _itemButtons[i].Background = isSelected
                ? new SolidColorBrush(Color.Parse("#336357FF"))
                : Brushes.Transparent;
            _checkIcons[i].IsVisible = isSelected;
        }
    }

    /// <summary>
    /// The list is closed before the header is rebuilt and before subscribers hear of the new code.
    /// </summary>
    private void OnItemSelected(int index)
    {
        _selectedIndex = index;
        _closeDropdown?.Invoke();
        UpdateHeader(index);
        LanguageSelected?.Invoke(Languages[index].Code);
    }

    /// <summary>
    /// Clears and rebuilds the header's flag and name from scratch on each call; index must be a
    /// valid position in Languages.
    /// </summary>
    private void UpdateHeader(int index)
    {
        var selectedPanel = this.FindControl<StackPanel>("LanguageSelectedItem")!;
        selectedPanel.Children.Clear();

        var lang = Languages[index];

        selectedPanel.Children.Add(new Image
        {
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            Margin = new Avalonia.Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Source = new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.AssetLoader.Open(
                    new Uri(lang.FlagIconUri)))
        });

        selectedPanel.Children.Add(new TextBlock
        {
            Text = lang.DisplayName,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
    }
}
