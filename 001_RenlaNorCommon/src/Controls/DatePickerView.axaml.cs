using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RenlaNor.Common.Controls;

/// <summary>
/// A date field with a calendar drop-down. DateSelected is raised only for a date the user picks
/// or types, never from SetSelectedDate.
/// </summary>
public partial class DatePickerView : UserControl
{
    private readonly CalendarDatePicker _input;
    private bool _settingDate;

    public event Action<DateOnly>? DateSelected;

    public DatePickerView()
    {
        InitializeComponent();

        _input = this.FindControl<CalendarDatePicker>("DateInput")!;
        // CalendarDatePicker raises no SelectedDateChanged for a date set in code, so the property
        // itself is watched and _settingDate tells SetSelectedDate's changes apart.
        _input.PropertyChanged += (_, e) =>
        {
            if (e.Property == CalendarDatePicker.SelectedDateProperty && !_settingDate
                && _input.SelectedDate is { } picked)
                DateSelected?.Invoke(DateOnly.FromDateTime(picked));
        };
    }

    /// <summary>
    /// Shows the date, or clears the field for null.
    /// </summary>
    public void SetSelectedDate(DateOnly? date)
    {
        _settingDate = true;
        try
        {
            _input.SelectedDate = date?.ToDateTime(TimeOnly.MinValue);
        }
        finally
        {
            _settingDate = false;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
