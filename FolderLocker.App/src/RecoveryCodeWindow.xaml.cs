using System.Windows;
using FolderLocker.App.Localization;

namespace FolderLocker.App
{
    /// <summary>Shows a locked folder's recovery code, selectable and copyable.</summary>
    public partial class RecoveryCodeWindow : Window
    {
        public RecoveryCodeWindow(string name, string code)
        {
            InitializeComponent();
            WindowFlow.ApplyLanguageFlow(this);
            HeaderText.Text = Loc.Format("RecoveryCodeHeaderFormat", name);
            CodeBox.Text = code;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard can be held by another program; the code stays selectable in the box.
            try { Clipboard.SetText(CodeBox.Text); }
            catch { CodeBox.SelectAll(); }
        }
    }
}
