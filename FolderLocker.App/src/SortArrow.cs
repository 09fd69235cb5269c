using System.Windows;
using System.Windows.Controls;

namespace FolderLocker.App
{
    /// <summary>
    /// Attached property the column headers bind their sort glyph to — "▲"/"▼" on the header that
    /// is currently sorting, empty everywhere else.
    /// </summary>
    public static class SortArrow
    {
        public static readonly DependencyProperty ArrowProperty =
            DependencyProperty.RegisterAttached("Arrow", typeof(string), typeof(SortArrow),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Typed to GridViewColumn, so this can only be set on grid view columns.
        /// </summary>
        public static string GetArrow(GridViewColumn column) => (string)column.GetValue(ArrowProperty);
        public static void SetArrow(GridViewColumn column, string value) => column.SetValue(ArrowProperty, value);
    }
}
