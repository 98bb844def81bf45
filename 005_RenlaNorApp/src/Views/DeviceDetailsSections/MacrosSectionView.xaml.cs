/*
 * Builds the visual tree for one macro item: a Panel holding two RadioButton rows, one with an
 * unassign button and one with only an indicator, name and kebab view. Each row's visibility
 * combines a flag on the item with a flag read from the DataContext of the element named "Root".
 * The local helpers all share one `context`, whose parent stack must be pushed and popped in
 * matching order. Its ProvideTargetProperty is set only while a binding or resource is being
 * provided.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace RenlaNor.App.Views.DeviceDetailsSections
{
    internal partial class MacrosSectionView : Avalonia.Controls.UserControl
    {
#nullable disable
        private partial class XamlClosure_13
        {
            /// <summary>
            /// Returns the finished root Panel, with every child already added, bound and
            /// initialized.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider)
            {
                // Every local function below captures this context and changes its parent stack or
                // target property, so they must run in the order shown.
                var context = CreateContext(serviceProvider);

                // ProvideTargetProperty is set only for the duration of ProvideValue so the
                // extension knows which property it targets, then reset to null so a later binding
                // never sees a stale target.
                CompiledBinding Provide(CompiledBindingExtension extension, object targetProperty)
                {
                    context.ProvideTargetProperty = targetProperty;
                    CompiledBinding binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return binding;
                }

                // One-step path that reads a property of the current data context through an
                // INotifyPropertyChanged accessor, so the target updates when the item raises
                // PropertyChanged.
                CompiledBindingPath DataPath(IPropertyInfo property) =>
                    new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build();

                // Finds the element named "Root" in the name scope, reads its DataContext as an
                // Avalonia property, and then reads the given property on that object. This lets a
                // row reach state above the item it is bound to.
                CompiledBindingPath RootPath(IPropertyInfo property) =>
                    new CompiledBindingPathBuilder()
                        .ElementName(context.AvaloniaNameScope, "Root")
                        .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build();

                // Builds an IsVisible binding that is true only when both the item flag and the
                // Root-side flag are true.
                MultiBinding RowVisibility(IPropertyInfo rootProperty)
                {
                    var visibility = new MultiBinding();
                    // The MultiBinding is pushed as parent while its inner bindings are provided,
                    // and popped before it is returned so the caller's parent is restored.
                    context.PushParent(visibility);
                    // For example, if the item flag is true but the Root path cannot be resolved,
                    // the fallback "False" is used and the row stays hidden.
                    visibility.Converter = BoolConverters.And;
                    visibility.Bindings.Add(Provide(
                        new CompiledBindingExtension { Path = DataPath(XamlIlHelpers.esp()) },
                        XamlIlHelpers.drw()));
                    visibility.Bindings.Add(Provide(
                        new CompiledBindingExtension { Path = RootPath(rootProperty), FallbackValue = "False" },
                        XamlIlHelpers.drw()));
                    context.PopParent();
                    return visibility;
                }

                // The class is added between BeginInit and EndInit, so styling is applied once the
                // ellipse finishes initializing.
                void AddEllipse(global::Avalonia.Controls.Controls children, string styleClass)
                {
                    var ellipse = new Ellipse();
                    ((ISupportInitialize)ellipse).BeginInit();
                    children.Add(ellipse);
                    ellipse.Classes.Add(styleClass);
                    ((ISupportInitialize)ellipse).EndInit();
                }

                // An 18x18 cell in column 0; both ellipses share the cell, and the later one,
                // "macroRadioInner", is drawn on top of the outer one.
                void AddRadioIndicator(global::Avalonia.Controls.Controls children)
                {
                    var indicator = new Grid();
                    ((ISupportInitialize)indicator).BeginInit();
                    children.Add(indicator);
                    Grid.SetColumn(indicator, 0);
                    indicator.Width = 18.0;
                    indicator.Height = 18.0;
                    indicator.VerticalAlignment = VerticalAlignment.Center;
                    AddEllipse(indicator.Children, "macroRadioOuter");
                    AddEllipse(indicator.Children, "macroRadioInner");
                    ((ISupportInitialize)indicator).EndInit();
                }

                // The name sits in column 1, the star column, so it takes the width left over by
                // the Auto columns; its text and tooltip come from two item properties.
                void AddMacroName(global::Avalonia.Controls.Controls children)
                {
                    var name = new TextBlock();
                    ((ISupportInitialize)name).BeginInit();
                    children.Add(name);
                    context.PushParent(name);
                    Grid.SetColumn(name, 1);
                    name.Bind(TextBlock.TextProperty, Provide(
                        new CompiledBindingExtension(DataPath(XamlIlHelpers.est())),
                        TextBlock.TextProperty));
                    name.Margin = new Thickness(22.0, 0.0, 0.0, 0.0);
                    name.Bind(ToolTip.TipProperty, Provide(
                        new CompiledBindingExtension(DataPath(XamlIlHelpers.esw())),
                        ToolTip.TipProperty));
                    name.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFU);
                    // The DynamicResource is resolved against FontFamily, and the resulting
                    // binding follows later changes to the "BaseAppFont" resource.
                    context.ProvideTargetProperty = TextBlock.FontFamilyProperty;
                    var font = new DynamicResourceExtension("BaseAppFont").ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    name.Bind(TextBlock.FontFamilyProperty, font);
                    name.FontSize = 16.0;
                    name.LineHeight = 24.0;
                    name.VerticalAlignment = VerticalAlignment.Center;
                    context.PopParent();
                    ((ISupportInitialize)name).EndInit();
                }

                // The kebab's column is passed in because the two rows have different column
                // counts: 3 in the four-column row and 2 in the three-column row.
                void AddKebab(global::Avalonia.Controls.Controls children, int column)
                {
                    var kebab = new MacroRowKebabView();
                    ((ISupportInitialize)kebab).BeginInit();
                    children.Add(kebab);
                    Grid.SetColumn(kebab, column);
                    kebab.Margin = new Thickness(22.0, 0.0, 0.0, 0.0);
                    kebab.VerticalAlignment = VerticalAlignment.Center;
                    ((ISupportInitialize)kebab).EndInit();
                }

                // The Panel is also stored as IntermediateRoot on the context, and it becomes the
                // parent of both rows.
                context.IntermediateRoot = new Panel();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var panel = (Panel)root;
                context.PushParent(panel);

                // Row of a macro that can be assigned and unassigned.
                var macroRow = new RadioButton();
                ((ISupportInitialize)macroRow).BeginInit();
                panel.Children.Add(macroRow);
                context.PushParent(macroRow);
                macroRow.Classes.Add("macroItemRow");
                // RadioButtons that share a group name uncheck each other; the inspection row uses
                // "MacrosInspect", so checking one kind of row does not clear the other.
                macroRow.GroupName = "Macros";
                macroRow.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                // TwoWay mode writes the checked state back to the item when the user clicks the
                // row.
                macroRow.Bind(ToggleButton.IsCheckedProperty, Provide(
                    new CompiledBindingExtension(DataPath(XamlIlHelpers.esj())) { Mode = BindingMode.TwoWay },
                    ToggleButton.IsCheckedProperty));
                macroRow.Bind(Button.CommandProperty, Provide(
                    new CompiledBindingExtension(DataPath(XamlIlHelpers.esm())),
                    Button.CommandProperty));
                // An empty path binds to the data context itself, so the row's command receives
                // the macro item as its parameter.
                macroRow.Bind(Button.CommandParameterProperty, Provide(
                    new CompiledBindingExtension(),
                    Button.CommandParameterProperty));
                macroRow.Bind(Visual.IsVisibleProperty, RowVisibility(XamlIlHelpers.esr()));

                var macroGrid = new Grid();
                ((ISupportInitialize)macroGrid).BeginInit();
                macroRow.Content = macroGrid;
                context.PushParent(macroGrid);
                // The columns hold, in order, the indicator (Auto), the name (*), the unassign
                // button (Auto) and the kebab (Auto).
                macroGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
                macroGrid.Margin = new Thickness(19.0, 0.0, 30.0, 0.0);
                macroGrid.VerticalAlignment = VerticalAlignment.Center;
                AddRadioIndicator(macroGrid.Children);
                AddMacroName(macroGrid.Children);

                var unassign = new Button();
                ((ISupportInitialize)unassign).BeginInit();
                macroGrid.Children.Add(unassign);
                context.PushParent(unassign);
                Grid.SetColumn(unassign, 2);
                unassign.Classes.Add("macroUnassign");
                unassign.Margin = new Thickness(22.0, 0.0, 0.0, 0.0);
                unassign.VerticalAlignment = VerticalAlignment.Center;
                // This binding reuses the property behind the row's checked state, so the unassign
                // button appears only on the checked row. For example, if IsChecked becomes false,
                // the button hides.
                unassign.Bind(Visual.IsVisibleProperty, Provide(
                    new CompiledBindingExtension(DataPath(XamlIlHelpers.esj())),
                    Visual.IsVisibleProperty));
                // IsEnabled and Command both come from Root's DataContext rather than from the
                // item, so all rows share one view-level command. No CommandParameter is bound for
                // this button.
                unassign.Bind(InputElement.IsEnabledProperty, Provide(
                    new CompiledBindingExtension(RootPath(XamlIlHelpers.esy())),
                    InputElement.IsEnabledProperty));
                unassign.Bind(Button.CommandProperty, Provide(
                    new CompiledBindingExtension(RootPath(XamlIlHelpers.eta())),
                    Button.CommandProperty));
                context.PopParent();
                ((ISupportInitialize)unassign).EndInit();

                AddKebab(macroGrid.Children, 3);
                context.PopParent();
                ((ISupportInitialize)macroGrid).EndInit();
                // Each pop mirrors an earlier push, so by this point the parent stack is back to
                // the Panel before the second row is built.
                context.PopParent();
                ((ISupportInitialize)macroRow).EndInit();

                // Row of a macro shown for inspection only.
                var inspectRow = new RadioButton();
                ((ISupportInitialize)inspectRow).BeginInit();
                panel.Children.Add(inspectRow);
                context.PushParent(inspectRow);
                inspectRow.Classes.Add("macroItemRow");
                // A separate group keeps inspection rows exclusive only among themselves.
                inspectRow.GroupName = "MacrosInspect";
                inspectRow.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                inspectRow.Bind(ToggleButton.IsCheckedProperty, Provide(
                    new CompiledBindingExtension(DataPath(XamlIlHelpers.etd())) { Mode = BindingMode.TwoWay },
                    ToggleButton.IsCheckedProperty));
                inspectRow.Bind(Button.CommandProperty, Provide(
                    new CompiledBindingExtension(DataPath(XamlIlHelpers.etg())),
                    Button.CommandProperty));
                inspectRow.Bind(Button.CommandParameterProperty, Provide(
                    new CompiledBindingExtension(),
                    Button.CommandParameterProperty));
                // The same AND logic applies here, but with a different Root-side flag, so the two
                // rows can be shown or hidden independently.
                inspectRow.Bind(Visual.IsVisibleProperty, RowVisibility(XamlIlHelpers.dzd()));

                var inspectGrid = new Grid();
                ((ISupportInitialize)inspectGrid).BeginInit();
                inspectRow.Content = inspectGrid;
                context.PushParent(inspectGrid);
                // There are only three columns here, because the inspection row has no unassign
                // button.
                inspectGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
                inspectGrid.Margin = new Thickness(19.0, 0.0, 30.0, 0.0);
                inspectGrid.VerticalAlignment = VerticalAlignment.Center;
                AddRadioIndicator(inspectGrid.Children);
                AddMacroName(inspectGrid.Children);
                AddKebab(inspectGrid.Children, 2);
                context.PopParent();
                ((ISupportInitialize)inspectGrid).EndInit();
                context.PopParent();
                ((ISupportInitialize)inspectRow).EndInit();

                // This final pop matches the push of the Panel, leaving the context's parent stack
                // as it was before the root Panel was pushed.
                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
        }
    }
}
