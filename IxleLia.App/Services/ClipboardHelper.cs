/*
 * Copies text to the system clipboard through the desktop main window and does nothing when that
 * window or its clipboard is unavailable.
 */
using Avalonia.Controls.ApplicationLifetimes;

namespace IxleLia.App.Services;

/// <summary>Sets the OS clipboard text via Avalonia TopLevel (MVVM-friendly entry point for copy actions).</summary>
public static class ClipboardHelper
{
    public static async Task SetTextAsync(string text)
    {
        // Null or empty text returns early and leaves the clipboard unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var clipboard = lifetime?.MainWindow?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
