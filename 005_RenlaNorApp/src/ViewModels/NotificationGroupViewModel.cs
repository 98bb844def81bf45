/*
 * Sorts notification items into groups by calendar day, kept in an observable list with the newest
 * day first. Insert finds the group for the item's date or creates one, placing it before the
 * first older group and relabeling every group through the caller's headerFor callback. Remove
 * deletes an item and drops its group once empty. GetHeaderKind classifies a date against today.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace RenlaNor.App.ViewModels;

public sealed class NotificationGroupViewModel : ViewModelBase
{
    private string _header = string.Empty;

    public DateTime Date { get; }

    public string Header
    {
        get => _header;
        set => SetProperty(ref _header, value);
    }

    public ObservableCollection<NotificationItemViewModel> Items { get; } = [];

    public NotificationGroupViewModel(DateTime date)
    {
        // Only the day part is kept, so Insert matches groups by day whatever the time.
        Date = date.Date;
    }

    // Maps a calendar date to its (locale-independent) bucket — Today / Yesterday / OlderDate.
    public static NotificationDateHeader GetHeaderKind(DateTime date, DateTime today)
    {
        if (date.Date == today.Date) return NotificationDateHeader.Today;
        if (date.Date == today.Date.AddDays(-1)) return NotificationDateHeader.Yesterday;
        return NotificationDateHeader.OlderDate;
    }

    // Inserts a new notification into its day-group (newest day-groups first), maintaining sort order.
    public static void Insert(ObservableCollection<NotificationGroupViewModel> groups,
        NotificationItemViewModel item, Func<DateTime, string> headerFor)
    {
        var date = item.Timestamp.Date;
        var group = groups.FirstOrDefault(g => g.Date == date);
        if (group is null)
        {
            group = new NotificationGroupViewModel(date);
            var index = 0;
            while (index < groups.Count && groups[index].Date > date) index++;
            groups.Insert(index, group);
            RelabelAll(groups, headerFor);
        }
        // The item goes first in its group, with no sorting by time.
        group.Items.Insert(0, item);
    }

    public static void RelabelAll(ObservableCollection<NotificationGroupViewModel> groups, Func<DateTime, string> headerFor)
    {
        foreach (var group in groups)
            group.Header = headerFor(group.Date);
    }

    // Removes a notification from whichever group holds it, dropping groups that become empty.
    public static void Remove(ObservableCollection<NotificationGroupViewModel> groups, NotificationItemViewModel item)
    {
        foreach (var group in groups)
        {
            if (group.Items.Remove(item))
            {
                // Changing groups inside the foreach is allowed only because the loop returns
                // right after.
                if (group.Items.Count == 0) groups.Remove(group);
                return;
            }
        }
    }
}
