using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.VisualTree;

using RenlaNor.App.ViewModels;
using RenlaNor.App.Controls;

namespace RenlaNor.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Hook notification panel clicks
        AddHandler(InputElement.PointerPressedEvent, OnGlobalPointerPressed, handledEventsToo: false);

        // Start loading notifications when the VM becomes available
        if (DataContext is MainWindowViewModel vm)
        {
            // The load is fire-and-forget; any exception stays in the discarded task. Toasts are
            // off so opening the window does not pop a toast for every existing unread
            // notification.
            _ = vm.Notifications.LoadStoredNotificationsAsync(fireToastsForUnread: false);
        }
        else
        {
            // If the DataContext is set after construction, the load starts on the change instead.
            // The handler is never removed, so each later change to a MainWindowViewModel triggers
            // another load.
            DataContextChanged += (_, __) =>
            {
                if (DataContext is MainWindowViewModel vm2)
                    _ = vm2.Notifications.LoadStoredNotificationsAsync(fireToastsForUnread: false);
            };
        }
    }

    /// <summary>
    /// Click handler for a notification card.
    /// Behavior:
    /// - Universal notifications (ScopeKey empty) => No Grouping: click body only expands/collapses.
    /// - Scoped notifications (GROUP_KEY present) => optional grouping: expanding one collapses others in same scope.
    ///
    /// NOTE:
    /// We do NOT hide the entire card via IsVisible on a per-card basis because Avalonia ItemsControl
    /// may recycle/reuse visuals, which can cause "show one then hide the rest" behavior after scroll.
    /// Instead, we visually suppress inactive cards via opacity/margins (cheap and recycle-safe).
    /// </summary>
    private void OnNotificationCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border b)
            return;

        if (e.GetCurrentPoint(b).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            return;
        if (b.DataContext is not NotificationItemViewModel item)
            return;
        if (DataContext is not MainWindowViewModel vmRoot)
            return;

        ItemsControl? GetOwningItemsControl(Visual? start)
        {
            var cur = start;
            while (cur != null)
            {
                if (cur is ItemsControl ic)
                    return ic;

                cur = cur.GetVisualParent();
            }

            return null;
        }

        void SetItemOpacity(Control? itemVisual, double opacity)
        {
            if (itemVisual == null)
                return;

            itemVisual.Opacity = opacity;
            // Containers below full opacity also stop taking hit tests, so a card faded to 0
            // cannot swallow clicks meant for cards around it; 0.999 rather than 1.0 guards
            // against rounding.
            itemVisual.IsHitTestVisible = opacity >= 0.999;
            // Suppressed cards get a 1px bottom margin against 4px for shown ones, so hidden cards
            // take almost no gap between visible ones.
            double m = opacity < 0.999 ? 1 : 4;
            // A fresh zero translate clears any offset left on a recycled container.
            itemVisual.RenderTransform = new Avalonia.Media.TranslateTransform(0, 0);
            itemVisual.Margin = new Avalonia.Thickness(0, 0, 0, m);
        }

        void UpdateSuppressionForActiveScope()
        {
            // Apply suppression to currently-visible item containers without mutating item.IsVisible.
            if (GetOwningItemsControl(b) is not ItemsControl itemsControl)
                return;

            for (int i = 0; i < vmRoot.Notifications.Items.Count; i++)
            {
                var candidate = vmRoot.Notifications.Items[i];
                // Index i is paired with Items[i], which assumes the ItemsControl is bound
                // straight to Notifications.Items with no sorting or filtering; containers not yet
                // realized come back null and are skipped.
                var container = itemsControl.ContainerFromIndex(i) as Control;
                if (container == null)
                    continue;

                if (!candidate.IsVisible)
                {
                    SetItemOpacity(container, 0.0);
                    continue;
                }

                // Ordinal comparison: keys differing only in case count as different scopes. A
                // null key never equals an empty one here.
                bool isActiveScope = string.Equals(candidate.ScopeKey, item.ScopeKey, StringComparison.Ordinal);
                if (isActiveScope)
                {
                    SetItemOpacity(container, 1.0);
                    continue;
                }

                // Do NOT dim standalone/UPDATE notifications.
                // They are single-slot with empty ScopeKey and should stay fully visible.
                if (string.IsNullOrWhiteSpace(candidate.ScopeKey))
                {
                    SetItemOpacity(container, 1.0);
                    continue;
                }

                // Non-universal scoped cards overlap in group mode.
                SetItemOpacity(container, 0.0);
            }
        }

        // IMPORTANT:
        // We intentionally do NOT toggle the Title/Subtitle/Time/Icon parts here.
        // The XAML already binds the body's IsVisible to IsExpanded.
        void ToggleExpanded()
        {
            item.IsExpanded = !item.IsExpanded;
        }

        // Treat BOTH undefined/zero ScopeId and unset ScopeKey as universal.
        // This protects us against partially populated push/list rows.
        if (item.ScopeId <= 0 && string.IsNullOrWhiteSpace(item.ScopeKey))
        {
            ToggleExpanded();

            // No Grouping / universal rows never participate in collapse-other-cards behavior.
            // Force every non-universal card visually collapsed.
            foreach (var other in vmRoot.Notifications.Items)
            {
                // Matches the scoped test used above, so every card that is not universal is
                // collapsed and only universal cards stay open.
                if (other.ScopeId > 0 || !string.IsNullOrWhiteSpace(other.ScopeKey))
                    other.IsExpanded = false;
            }

            // Visual-only suppression for all non-universal cards.
            if (GetOwningItemsControl(b) is ItemsControl itemsControl)
            {
                for (int i = 0; i < vmRoot.Notifications.Items.Count; i++)
                {
                    var candidate = vmRoot.Notifications.Items[i];
                    var container = itemsControl.ContainerFromIndex(i) as Control;
                    if (container == null)
                        continue;

                    if (!candidate.IsVisible)
                    {
                        SetItemOpacity(container, 0.0);
                        continue;
                    }

                    if (candidate.ScopeId > 0 || !string.IsNullOrWhiteSpace(candidate.ScopeKey))
                        SetItemOpacity(container, 0.0);
                    else
                        SetItemOpacity(container, 1.0);
                }
            }

            // Marking the event handled keeps the click from bubbling to the window-level handler.
            e.Handled = true;
            return;
        }

        // Grouping allowed only for scoped notifications.
        if (!string.IsNullOrWhiteSpace(item.ScopeKey))
        {
            // If currently expanded, clicking collapses it.
            if (item.IsExpanded)
            {
                item.IsExpanded = false;
                // Collapsing the card still refreshes the dimming so the other groups stay
                // suppressed.
                UpdateSuppressionForActiveScope();
                e.Handled = true;
                return;
            }

            // Collapse all other expanded items in the same scope
            foreach (var other in vmRoot.Notifications.Items)
            {
                if (ReferenceEquals(other, item))
                    continue;

                // The ScopeKey comparison decides the match; the ScopeId check only leaves
                // universal cards alone.
                if (other.ScopeId > 0 || !string.IsNullOrWhiteSpace(other.ScopeKey))
                {
                    if (string.Equals(other.ScopeKey, item.ScopeKey, StringComparison.Ordinal))
                        other.IsExpanded = false;
                }
            }

            // Expand this item
            item.IsExpanded = true;

            // Collapse non-universal visual cards everywhere else immediately.
            if (GetOwningItemsControl(b) is ItemsControl itemsControl)
            {
                for (int i = 0; i < vmRoot.Notifications.Items.Count; i++)
                {
                    var candidate = vmRoot.Notifications.Items[i];
                    var container = itemsControl.ContainerFromIndex(i) as Control;
                    if (container == null)
                        continue;

                    // This pass dims cards from other scopes, including blank-key cards, but
                    // UpdateSuppressionForActiveScope runs next and shows blank-key cards again,
                    // so the final state comes from that call.
                    bool isActiveScope = string.Equals(candidate.ScopeKey, item.ScopeKey, StringComparison.Ordinal);
                    if (isActiveScope && candidate.IsVisible)
                        SetItemOpacity(container, 1.0);
                    else if (candidate.IsVisible)
                        SetItemOpacity(container, 0.0);
                }
            }

            // Runs last so its rules win over the pass above, including invisible cards set to 0
            // and blank-key cards set back to 1.
            UpdateSuppressionForActiveScope();
            e.Handled = true;
            return;
        }

        // Any other direct expand/collapse click elsewhere carries forward:
        // expanding one notification severs the others.
        item.IsExpanded = !item.IsExpanded;
        // Only expanding closes the other cards; collapsing leaves them as they are.
        if (item.IsExpanded)
        {
            foreach (var other in vmRoot.Notifications.Items)
            {
                if (!ReferenceEquals(other, item))
                    other.IsExpanded = false;
            }
        }

        if (GetOwningItemsControl(b) is ItemsControl itemsHost)
        {
            for (int i = 0; i < vmRoot.Notifications.Items.Count; i++)
            {
                var candidate = vmRoot.Notifications.Items[i];
                var container = itemsHost.ContainerFromIndex(i) as Control;
                if (container == null)
                    continue;

                if (!candidate.IsVisible)
                {
                    SetItemOpacity(container, 0.0);
                    continue;
                }

                // Only ScopeKey is checked here, so a card with ScopeId above zero but a blank key
                // stays fully shown.
                if (string.IsNullOrWhiteSpace(candidate.ScopeKey))
                    SetItemOpacity(container, 1.0);
                else
                    SetItemOpacity(container, 0.0);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Global pointer handler for the window.
    /// Clicks inside the notification panel are left to the item-level handler,
    /// and clicks on interactive elements are left to those elements.
    /// </summary>
    private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // We need access to NotificationPanelBorder from XAML:
        // <Border x:Name="NotificationPanelBorder" ...>
        var panel = NotificationPanelBorder;
        if (panel is null)
            return;

        // If click is anywhere inside the panel, allow item-level handler to run.
        if (e.Source is Visual sourceVisual &&
            (ReferenceEquals(sourceVisual, panel) || panel.IsVisualAncestorOf(sourceVisual)))
        {
            return;
        }

        if (KeepsNotificationPanelOpen(e.Source))
            return;

        // A click outside the panel closes it.
        vm.Notifications.IsPanelVisible = false;
    }

    /// <summary>
    /// Returns true when the click source is an interactive UI element that should
    /// receive the click without the panel's outside-click collapse intercepting it.
    /// Walks up the visual tree: a Button or SvgImageButton returns false, so the panel
    /// still closes; any other enabled, focusable control returns true.
    /// </summary>
    private static bool KeepsNotificationPanelOpen(object? source)
    {
        if (source is not Visual visual)
            return false;

        var cur = visual;
        while (cur is not null)
        {
            // Stop once we reach the root window/panel itself — no need to go further.
            if (cur is Window) break;

            // TextBlock should never prevent outside clicks from closing the panel.
            if (cur is TextBlock) { cur = cur.GetVisualParent(); continue; }

            // Any of these control types should behave like the close/X <svg>,
            // and let the outside-click gesture continue through.
            if (cur is Button || cur is SvgImageButton)
                return false;

            // Let all other interactive controls (never close the panel).
            if (cur is InputElement i && i.IsEnabled && i.Focusable)
                return true;

            cur = cur.GetVisualParent();
        }

        return false;
    }
}
