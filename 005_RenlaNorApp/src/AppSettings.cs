namespace RenlaNor.App;

/// <summary>
/// Session timings read from the "AppSettings" section of appsettings.json by
/// <see cref="ConfigurationManager"/>; the defaults hold until it has loaded.
/// </summary>
public static class AppSettings
{
    /// <summary>How long a guest session lasts.</summary>
    public static double SessionTimeHours { get; set; } = 24;

    /// <summary>How long before the guest session ends the expiry warning is raised.</summary>
    public static int SessionExpiryWarningMinutes { get; set; } = 10;
}
