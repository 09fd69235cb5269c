/*
 * Extension method that sets a window's FlowDirection from the current UI culture's text
 * direction.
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
