using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(RenlaNor.Tests.Common.CommonTestApp))]

namespace RenlaNor.Tests.Common;

/// <summary>
/// The headless application for every [AvaloniaFact] in this assembly: the Fluent theme and Common's
/// shared styles, as the programs load them.
/// </summary>
public class CommonTestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://RenlaNor.Tests/"))
        {
            Source = new Uri("avares://RenlaNor.Common/src/Styles/SharedStyles.axaml")
        });
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CommonTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
