namespace RenlaNor.App.Services;

/// <summary>
/// App-wide timing settings of the guest session: its length and how long before the end the
/// expiry warning is shown.
/// </summary>
public static class AppSettings
{
    public static int SessionTimeHours { get; set; } = 24;
    public static int SessionExpiryWarningMinutes { get; set; } = 10;
}
