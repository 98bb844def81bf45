using System;
using Avalonia.Controls;

namespace RenlaNor.Common.Controls;

/// <summary>
/// Opens the mail client for the e-mail buttons of the legal pages.
/// </summary>
public static class LegalEmailLink
{
    /// <summary>
    /// The sender is the clicked Button; its Content is the address. Anything else is ignored.
    /// </summary>
    public static void OpenFrom(object? sender)
    {
        if (sender is not Button { Content: string address } button || string.IsNullOrWhiteSpace(address))
            return;

        _ = TopLevel.GetTopLevel(button)?.Launcher.LaunchUriAsync(new Uri("mailto:" + address.Trim()));
    }
}
