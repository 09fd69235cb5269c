/*
 * Mirrors a window's layout to right-to-left whenever the active UI culture's text reads right to
 * left.
 */
using System.Windows;
using FolderLocker.App.Localization;

namespace FolderLocker.App;

internal static class WindowFlow
{
    public static void ApplyLanguageFlow(this Window window)
    {
        window.FlowDirection = LocalizationManager.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }
}
