/*
 * Date buckets for notification headers: today, yesterday, or any older date.
 */
namespace RenlaNor.App.ViewModels;

public enum NotificationDateHeader
{
    Today,
    Yesterday,
    OlderDate,
}
