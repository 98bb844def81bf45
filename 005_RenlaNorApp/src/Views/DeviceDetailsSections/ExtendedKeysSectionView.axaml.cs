/*
 * Builds each row of the extended-keys list in code and passes time fractions from its editor to
 * the DeviceDetailsViewModel set as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class ExtendedKeysSectionView : UserControl
{
    public ExtendedKeysSectionView()
    {
        // Runs first so that ExtendedKeysList exists before its ItemTemplate is set.
        InitializeComponent();
        // The row is the decompiled builder in ExtendedKeysSectionView.cs.
        ExtendedKeysList.ItemTemplate = new FuncDataTemplate<ExtendedKeyRowViewModel>((_, _) => (Control)ExtendedKeyRow.Build(null));
    }

    /// <summary>
    /// Does nothing while DataContext is null or another type.
    /// </summary>
    private void OnTimeFractionChanged(object? sender, double fraction)
    {
        if (DataContext is DeviceDetailsViewModel vm)
        {
            vm.SetExtendedKeyEditorTimeFromFraction(fraction);
        }
    }
}
