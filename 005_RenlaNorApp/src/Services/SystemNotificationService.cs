using System;
using Microsoft.Extensions.Logging;
#if WINDOWS
using Microsoft.Toolkit.Uwp.Notifications;
#endif

namespace RenlaNor.App.Services;

public class SystemNotificationService
{
    private readonly ILogger<SystemNotificationService> _logger;

    public SystemNotificationService(ILogger<SystemNotificationService> logger)
    {
        _logger = logger;
    }

    public void Show(string title, string subtitle)
    {
        // Toast display is best effort: any failure from the notification platform is logged and
        // swallowed so a missing or disabled notification service never breaks the caller.
        try
        {
#if WINDOWS
            new ToastContentBuilder()
                .AddText(title)
                .AddText(subtitle)
                .Show();
#else
            // The Windows toast builder exists only on a Windows target; elsewhere the desktop's
            // notification service is reached through notify-send.
            System.Diagnostics.Process.Start("notify-send", [title, subtitle])?.Dispose();
#endif
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show system toast: {Title}", title);
        }
    }
}
