/*
 * Implements a dropdown picker of country English names, built from the runtime's specific
 * cultures with a few regions excluded and sorted ordinally. A header button toggles a popup.
 * Opening the popup builds the row buttons on first use, repaints highlights, moves one shared
 * check icon into the selected row and scrolls that row into view. All selection state is
 * `_selectedIndex`, an index into the static Countries list, with -1 meaning none. It is set by
 * SetSelectedCountry, from a name or ISO code, or by clicking a row, which closes the popup and
 * raises CountrySelected with the name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace RenlaNor.Common.Controls;

public partial class CountrySelectView : UserControl
{
    public static readonly StyledProperty<string?> PlaceholderProperty =
        AvaloniaProperty.Register<CountrySelectView, string?>(nameof(Placeholder));

    /// <summary>
    /// Two-letter region codes left out of both Countries and the alias map. It must stay above
    /// Countries and AliasToDisplayName because static initializers run in text order, and it would
    /// still be null while they are built.
    /// </summary>
    private static readonly HashSet<string> ExcludedRegions = new(StringComparer.OrdinalIgnoreCase)
    {
        "RU",
        "BY",
        "KP"
    };

    /// <summary>
    /// Sorted display names. A name's position here is the index shared by `_itemButtons`,
    /// `_itemGrids` and `_selectedIndex`.
    /// </summary>
    public static readonly IReadOnlyList<string> Countries = BuildCountries();

    private static readonly Dictionary<string, string> AliasToDisplayName = BuildAliasMap();

    /// <summary>
    /// One theme shared by the header button and every row button.
    /// </summary>
    private static readonly ControlTheme _flatButtonTheme = BuildFlatButtonTheme();

    private static readonly IBrush _hoverBrush = new ImmutableSolidColorBrush(Color.Parse("#1E1A4C"));
    private static readonly IBrush _selectedBrush = new ImmutableSolidColorBrush(Color.Parse("#336357FF"));
    private static readonly IBrush _placeholderBrush = new ImmutableSolidColorBrush(Color.Parse("#B2BEBCEA"));

    private readonly StackPanel _itemsStack;
    private readonly Popup _popup;
    /// <summary>
    /// Parallel to Countries once built: entry i is the button and content grid for Countries[i].
    /// Both lists stay empty until the popup first opens.
    /// </summary>
    private readonly List<Button> _itemButtons = new();
    private readonly List<Grid> _itemGrids = new();
    private readonly Border _container;
    private readonly TextBlock _selectedText;
    /// <summary>
    /// A single icon instance moved between row grids. `_checkIconRow` records which grid holds it,
    /// or -1 for none.
    /// </summary>
    private SvgImageView? _checkIcon;
    private int _selectedIndex = -1;
    private int _checkIconRow = -1;
    private bool _itemsBuilt;

    public CountrySelectView()
    {
        InitializeComponent();

        // The names must match the XAML loaded by InitializeComponent, which has to run first. The
        // `!` suppresses null checks, so a renamed element fails where it is first used.
        var headerBtn = this.FindControl<Button>("CountryHeaderButton")!;
        headerBtn.Theme = _flatButtonTheme;
        _popup = this.FindControl<Popup>("CountryDropdownPopup")!;
        _itemsStack = this.FindControl<StackPanel>("CountryItemsStack")!;
        _selectedText = this.FindControl<TextBlock>("CountrySelectedText")!;
        _container = this.FindControl<Border>("CountryContainer")!;

        var arrowDownPath = this.FindControl<Control>("CountryArrowDownIcon")!;
        var arrowUpPath = this.FindControl<Control>("CountryArrowUpIcon")!;

        // `_selectedIndex` starts at -1, so this shows the placeholder text and brush.
        UpdateHeader();

        headerBtn.Click += (_, _) =>
        {
            _popup.IsOpen = !_popup.IsOpen;
        };

        _popup.Opened += (_, _) =>
        {
            _container.Classes.Add("open");
            arrowDownPath.IsVisible = false;
            arrowUpPath.IsVisible = true;
            // Rows are built lazily here, so a control that is never opened creates no per-country
            // buttons.
            EnsureItemsBuilt();
            RefreshItemHighlights();

            // Posting at Background priority lets the newly shown rows lay out first, so
            // BringIntoView works on measured positions.
            Dispatcher.UIThread.Post(() =>
            {
                if (_selectedIndex >= 0 && _selectedIndex < _itemButtons.Count)
                    _itemButtons[_selectedIndex].BringIntoView();
            }, DispatcherPriority.Background);
        };

        _popup.Closed += (_, _) =>
        {
            _container.Classes.Remove("open");
            arrowDownPath.IsVisible = true;
            arrowUpPath.IsVisible = false;
        };
    }

    public string? Placeholder
    {
        get => GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public event Action<string>? CountrySelected;

    static CountrySelectView()
    {
        // With a country selected the header shows its name, so a placeholder change only needs a
        // redraw while nothing is selected.
        PlaceholderProperty.Changed.AddClassHandler<CountrySelectView>((x, _) =>
        {
            if (x._selectedIndex < 0) x.UpdateHeader();
        });
    }

    public void SetSelectedCountry(string? country)
    {
        // Null, empty or unresolvable input clears the selection. Before the first open, no rows
        // exist and `_checkIcon` is null, so nothing is painted; the next Opened applies the
        // highlight.
        _selectedIndex = string.IsNullOrEmpty(country) ? -1 : ResolveCountryIndex(country);
        UpdateHeader();
        RefreshItemHighlights();
    }

    /// <summary>
    /// First tries a case-insensitive match on display names, then maps the trimmed input through
    /// AliasToDisplayName and searches again. Example: "de" or "DEU" maps to "Germany" and returns
    /// its position; " Germany " misses the first pass but hits the second.
    /// </summary>
    internal static int ResolveCountryIndex(string country)
    {
        for (int i = 0; i < Countries.Count; i++)
        {
            if (string.Equals(Countries[i], country, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        if (AliasToDisplayName.TryGetValue(country.Trim(), out var displayName))
        {
            for (int i = 0; i < Countries.Count; i++)
            {
                if (string.Equals(Countries[i], displayName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        return -1;
    }

    private void EnsureItemsBuilt()
    {
        if (_itemsBuilt)
            return;

        _itemsBuilt = true;

        // Created only here, so MoveCheckIcon does nothing until rows exist.
        _checkIcon = new SvgImageView
        {
            SourceUri = "avares://RenlaNor.Common/Assets/Icons/Check.svg",
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_checkIcon, 1);

        for (int i = 0; i < Countries.Count; i++)
        {
            // A per-iteration copy: the lambdas below would otherwise share the loop variable and
            // all see its final value.
            int index = i;

            var label = new TextBlock
            {
                Text = Countries[i],
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(label);

            var btn = new Button
            {
                Content = grid,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0),
                Height = 36,
                Cursor = new Cursor(StandardCursorType.Hand),
                Theme = _flatButtonTheme
            };

            btn.Click += (_, _) => OnItemSelected(index);
            // Hover tint skips the selected row so it keeps `_selectedBrush`. Leaving the row
            // restores transparent.
            btn.PointerEntered += (_, _) =>
            {
                if (index != _selectedIndex)
                    btn.Background = _hoverBrush;
            };
            btn.PointerExited += (_, _) =>
            {
                if (index != _selectedIndex)
                    btn.Background = Brushes.Transparent;
            };

            _itemButtons.Add(btn);
            _itemGrids.Add(grid);
            _itemsStack.Children.Add(btn);
        }
    }

    /// <summary>
    /// The template is only a ContentPresenter bound to the button's background, content, padding
    /// and alignments. It has no border or built-in hover visuals, so the brushes set in code are
    /// what shows.
    /// </summary>
    private static ControlTheme BuildFlatButtonTheme()
    {
        var template = new FuncControlTemplate<Button>((btn, _) =>
        {
            return new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.BackgroundProperty] = btn[!!Button.BackgroundProperty],
                [!ContentPresenter.ContentProperty] = btn[!!ContentControl.ContentProperty],
                [!ContentPresenter.PaddingProperty] = btn[!!Button.PaddingProperty],
                [!ContentPresenter.HorizontalContentAlignmentProperty] = btn[!!ContentControl.HorizontalContentAlignmentProperty],
                [!ContentPresenter.VerticalContentAlignmentProperty] = btn[!!ContentControl.VerticalContentAlignmentProperty],
            };
        });

        return new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter(TemplateProperty, template),
            }
        };
    }

    private void RefreshItemHighlights()
    {
        // Repaints every row, not only the old and new selection, because hover handlers may have
        // left tints.
        for (int i = 0; i < _itemButtons.Count; i++)
        {
            _itemButtons[i].Background = i == _selectedIndex
                ? _selectedBrush
                : Brushes.Transparent;
        }

        MoveCheckIcon(_selectedIndex);
    }

    private void MoveCheckIcon(int index)
    {
        // Returns early when rows are not built or the icon is already in place. With no selection
        // and no icon placed, both are -1 and nothing happens.
        if (_checkIcon == null || index == _checkIconRow)
            return;

        // Example: moving from row 3 to row 5 removes the icon from grid 3, adds it to grid 5 and
        // records 5.
        if (_checkIconRow >= 0 && _checkIconRow < _itemGrids.Count)
            _itemGrids[_checkIconRow].Children.Remove(_checkIcon);

        if (index >= 0 && index < _itemGrids.Count)
            _itemGrids[index].Children.Add(_checkIcon);

        // An out-of-range index leaves the icon detached and records -1.
        _checkIconRow = (index >= 0 && index < _itemGrids.Count) ? index : -1;
    }

    /// <summary>
    /// Rows are not repainted here. Closing the popup means the next Opened calls
    /// RefreshItemHighlights, which paints the new selection.
    /// </summary>
    private void OnItemSelected(int index)
    {
        _selectedIndex = index;
        _popup.IsOpen = false;
        UpdateHeader();
        CountrySelected?.Invoke(Countries[index]);
    }

    private void UpdateHeader()
    {
        bool has = _selectedIndex >= 0;
        // A null Placeholder shows as empty text.
        _selectedText.Text = has ? Countries[_selectedIndex] : Placeholder ?? string.Empty;
        _selectedText.Foreground = has
            ? Brushes.White
            : _placeholderBrush;
        _container.Classes.Remove("filled");
        if (has) _container.Classes.Add("filled");
    }

    private static IReadOnlyList<string> BuildCountries()
    {
        // Keyed by two-letter code, so several cultures of one region contribute a single entry,
        // with the last one winning.
        var byIso = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            // Cultures whose name RegionInfo rejects are skipped.
            try { region = new RegionInfo(culture.Name); }
            catch { continue; }

            if (ExcludedRegions.Contains(region.TwoLetterISORegionName))
                continue;

            byIso[region.TwoLetterISORegionName] = region.EnglishName;
        }

        // Ordinal comparison sorts by character code, not by culture rules.
        return byIso.Values.OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    private static Dictionary<string, string> BuildAliasMap()
    {
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            try { region = new RegionInfo(culture.Name); }
            catch { continue; }

            if (ExcludedRegions.Contains(region.TwoLetterISORegionName))
                continue;

            string displayName = region.EnglishName;
            // Each region adds three keys for one name. Example: "Germany", "DE" and "DEU" all map
            // to "Germany", and lookups ignore case.
            aliases[region.EnglishName] = displayName;
            aliases[region.TwoLetterISORegionName] = displayName;
            aliases[region.ThreeLetterISORegionName] = displayName;
        }

        return aliases;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
