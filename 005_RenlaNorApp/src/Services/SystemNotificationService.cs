using System;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;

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
            new ToastContentBuilder()
                .AddText(title)
                .AddText(subtitle)
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show system toast: {Title}", title);
        }
    }
}
