namespace RenlaNor.App.Views.DeviceDetailsSections;

internal class FirmwareSectionView : Avalonia.Controls.UserControl
{
    public FirmwareSectionView()
    {
        // Loads the matching axaml markup; without this call the firmware panel renders empty.
        InitializeComponent(true);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
