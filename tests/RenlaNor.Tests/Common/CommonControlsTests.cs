/*
 * Runs the shared Avalonia controls inside the headless test host: the language selector together
 * with LocalizationManager, the country picker, the date picker, the wizard frame with its
 * progress view, and the SVG image view. Show places a control in a 900 by 700 window so that it
 * gets a visual tree and a layout. Most clicks go through Click, which raises the routed click
 * event directly, while the country header test sends real mouse presses to the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using RenlaNor.Common.Classes;
using RenlaNor.Common.Controls;
using RenlaNor.Common.Layouts;
using RenlaNor.Common.Localization;

namespace RenlaNor.Tests.Common;

public class CommonControlsTests
{
    private static Window Show(Control content)
    {
        var window = new Window { Width = 900, Height = 700, Content = content };
        window.Show();
        return window;
    }

    /// <summary>
    /// The click event is raised directly on the button, skipping pointer input and hit testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Picking_a_language_switches_strings_in_place_and_raises_LanguageChanged()
    {
        var languages = new LanguageSelectView();
        var dates = new DatePickerView();
        Show(new StackPanel { Children = { languages, dates } });
        languages.LanguageSelected += LocalizationManager.SetLanguage; // as the App's SettingsView does
        // Starting in English gives the placeholder a known value before the switch.
        LocalizationManager.SetLanguage("en");
        var dateInput = dates.FindControl<CalendarDatePicker>("DateInput")!;
        Assert.Equal("Select a date", dateInput.PlaceholderText);

        var changes = 0;
        Action onChange = () => changes++;
        LocalizationManager.LanguageChanged += onChange;
        try
        {
            // Every button except the header is a language row, and the assertions expect the
            // second row to be Ukrainian.
            var rows = languages.GetVisualDescendants().OfType<Button>()
                .Where(b => b.Name != "LanguageHeaderButton").ToList();
            Click(rows[1]);

            // A single pick raises LanguageChanged exactly once.
            Assert.Equal(1, changes);
            Assert.Equal("uk", LocalizationManager.CurrentLanguageCode);
            Assert.Equal("Оберіть дату", LocalizationManager.GetString("DatePicker_Placeholder"));
            // The picker that was already shown takes the new string without being rebuilt.
            Assert.Equal("Оберіть дату", dateInput.PlaceholderText);
            // An unknown key comes back as the key itself.
            Assert.Equal("No_Such_Key", LocalizationManager.GetString("No_Such_Key"));
            var kept = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                InstallLayout.AppDataFolderName, "language");
            Assert.Equal("uk", File.ReadAllText(kept)); // read as CurrentLanguageCode at the next start
        }
        finally
        {
            LocalizationManager.LanguageChanged -= onChange;
            // The handler is removed and English is restored so that later tests start in English.
            LocalizationManager.SetLanguage("en");
        }
    }

    [AvaloniaFact]
    public void Country_list_leaves_out_excluded_regions_and_takes_names_or_codes()
    {
        Assert.DoesNotContain("Russia", CountrySelectView.Countries);
        Assert.DoesNotContain("Belarus", CountrySelectView.Countries);
        Assert.Contains("Ukraine", CountrySelectView.Countries);

        var view = new CountrySelectView { Placeholder = "Country" };
        var shown = view.FindControl<TextBlock>("CountrySelectedText")!;
        // A lower-case English name, a three-letter code with spaces around it and a two-letter
        // code all resolve to Germany.
        foreach (var input in new[] { "germany", " deu ", "DE" })
        {
            view.SetSelectedCountry(input);
            Assert.Equal("Germany", shown.Text);
        }

        // A code for an excluded region selects nothing, so the placeholder is shown.
        view.SetSelectedCountry("RU");
        Assert.Equal("Country", shown.Text);
    }

    [AvaloniaFact]
    public void Country_header_opens_the_list_and_a_row_pick_reports_the_English_name()
    {
        var view = new CountrySelectView { Width = 400 };
        var window = Show(view);
        var popup = view.FindControl<Popup>("CountryDropdownPopup")!;
        var header = view.FindControl<Button>("CountryHeaderButton")!;
        // The click point is 20 px in from the header's left edge at half its height, turned into
        // window coordinates for the mouse events.
        var headerCentre = header.TranslatePoint(new Point(20, header.Bounds.Height / 2), window)!.Value;

        void ClickHeader()
        {
            window.MouseDown(headerCentre, MouseButton.Left);
            window.MouseUp(headerCentre, MouseButton.Left);
        }

        string? picked = null;
        view.CountrySelected += c => picked = c;
        // Ukraine is selected first, so picking Germany is a real change.
        view.SetSelectedCountry("UA");
        ClickHeader();
        Assert.True(popup.IsOpen);
        var rows = view.FindControl<StackPanel>("CountryItemsStack")!.Children.OfType<Button>().ToList();
        // The rows are expected in the same order as the Countries list, so the index of a country
        // name finds its row.
        Click(rows[CountrySelectView.Countries.ToList().IndexOf("Germany")]);

        Assert.Equal("Germany", picked);
        Assert.False(popup.IsOpen);
        Assert.Equal("Germany", view.FindControl<TextBlock>("CountrySelectedText")!.Text);
    }

    [AvaloniaFact]
    public void Date_picker_reports_user_picks_only()
    {
        var view = new DatePickerView();
        Show(view);
        var reported = new List<DateOnly>();
        view.DateSelected += reported.Add;

        // Setting the date from code is not reported, while changing SelectedDate on the inner
        // picker is.
        view.SetSelectedDate(new DateOnly(1990, 5, 14));
        view.FindControl<CalendarDatePicker>("DateInput")!.SelectedDate = new DateTime(2001, 2, 3);

        Assert.Equal([new DateOnly(2001, 2, 3)], reported);
    }

    [AvaloniaFact]
    public void Wizard_frame_shows_its_step_and_progress_takes_clamped_fractions()
    {
        var progress = new ProgressWithPercentageView();
        // The progress view is nested two layouts deep and still has to end up in the window's
        // visual tree.
        var frame = new BackgroundLayoutView { LayoutContent = new StepFrameLayoutView { StepContent = progress } };
        Show(frame);
        Assert.Contains(progress, frame.GetVisualDescendants());

        var text = progress.FindControl<TextBlock>("PercentageText")!;
        progress.SetProgress(0.75);
        // 0.75 is shown as "75 %", with a space before the sign.
        Assert.Equal("75 %", text.Text);
        Assert.Equal(0.75, progress.FindControl<ProgressBar>("ProgressBar")!.Value);
        progress.SetProgress(1.5);
        // 1.5 is clamped, so the text stops at "100 %".
        Assert.Equal("100 %", text.Text);
    }

    [AvaloniaFact]
    public void Svg_image_loads_svg_assets_and_draws_nothing_for_png_or_missing_ones()
    {
        SvgImageView Measure(string uri)
        {
            // With Stretch.None the desired size is the asset's own size.
            var view = new SvgImageView { SourceUri = uri, Stretch = Stretch.None, TintColor = Color.FromUInt32(0xB2BEBCEA) };
            view.Measure(Size.Infinity);
            return view;
        }

        // The check icon measures 24 by 24.
        Assert.Equal(new Size(24, 24), Measure("avares://RenlaNor.Common/Assets/Icons/Check.svg").DesiredSize);
        // Both a PNG and a missing file measure as an empty size.
        Assert.Equal(default, Measure("avares://RenlaNor.Common/Assets/Icons/icon-ukraine.png").DesiredSize);
        Assert.Equal(default, Measure("avares://RenlaNor.Common/Assets/Icons/Missing.svg").DesiredSize);
    }
}
