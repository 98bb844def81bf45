/*
 * Builds two reusable Avalonia templates in code: a control template that shows a ContentControl's
 * content inside a Border styled from the control's own background, brush and thickness, and an
 * items-panel template that stacks items in a StackPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
namespace RenlaNor.App.Views.DeviceDetailsSections
{
    internal partial class MacrosSectionView : UserControl
    {
        public static readonly IControlTemplate BorderedContentTemplate =
            new FuncControlTemplate<ContentControl>((owner, scope) =>
            {
                var border = new Border();
                // Template bindings forward the owner's values, so changing Background,
                // BorderBrush or BorderThickness on the control restyles the border.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                var presenter = new ContentPresenter();
                border.Child = presenter;
                // Content and ContentTemplate track the owner, so replacing the control's Content
                // updates the presenter.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                // Top-left alignment is set at template priority, so a higher-priority value still
                // overrides it.
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                return border;
            });

        /// <summary>
        /// Each build creates a new StackPanel, so no two items controls share one panel.
        /// </summary>
        public static readonly FuncTemplate<Panel> StackItemsPanelTemplate =
            new FuncTemplate<Panel>(() => new StackPanel());
    }
}
