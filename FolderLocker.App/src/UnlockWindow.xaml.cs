using System;
using System.Windows;
using FolderLocker.App.Localization;
using FolderLocker.Core;
using FolderLocker.Core.Model;

namespace FolderLocker.App
{
    /// <summary>
    /// Unlocks one folder with the ways in its entry allows: its password when it has one, the
    /// Windows account when Hello is allowed, and always its recovery code.
    /// </summary>
    public partial class UnlockWindow : Window
    {
        private readonly LockEntry _entry;

        public UnlockWindow(LockEntry entry)
        {
            InitializeComponent();
            WindowFlow.ApplyLanguageFlow(this);
            _entry = entry;

            HeaderText.Text = Loc.Format("UnlockHeaderFormat", entry.DisplayName);
            HintText.Text = Loc.Format("UnlockHintFormat", entry.Hint ?? string.Empty);
            HintText.Visibility = string.IsNullOrWhiteSpace(entry.Hint) ? Visibility.Collapsed : Visibility.Visible;
            PasswordPanel.Visibility = entry.HasPassword ? Visibility.Visible : Visibility.Collapsed;
            WindowsButton.Visibility = entry.AllowHello ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Password_Click(object sender, RoutedEventArgs e)
            => UnlockWith(PasswordBox.Password, LockService.VerifyPassword, "MsgWrongPassword");

        private void Recovery_Click(object sender, RoutedEventArgs e)
            => UnlockWith(RecoveryBox.Text.Trim(), LockService.VerifyRecoveryCode, "MsgWrongRecoveryCode");

        private void UnlockWith(string secret, Func<LockEntry, string, bool> verify, string wrongKey)
        {
            // An empty field or a wrong secret keeps the window open.
            var problem = secret.Length == 0 ? "MsgEnterSecret" : verify(_entry, secret) ? null : wrongKey;
            if (problem != null)
            {
                MessageBox.Show(this, Loc.T(problem), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Unlock();
        }

        private async void Windows_Click(object sender, RoutedEventArgs e)
        {
            if (await MainWindow.ConfirmWindowsAccountAsync(this)) Unlock();
        }

        /// <summary>
        /// Puts the folder back; when its place is taken, offers a suffixed name beside it.
        /// </summary>
        private void Unlock()
        {
            try
            {
                try
                {
                    App.Service.Unlock(_entry);
                }
                catch (FolderLockerException ex) when (ex.Key == "ErrTargetOccupied")
                {
                    var alt = LockService.SuggestRestorePath(_entry, Loc.T("RestoreNameSuffix"));
                    if (MessageBox.Show(this, Loc.Format("UnlockConflictAsk", _entry.OriginalPath, alt),
                            Loc.T("UnlockConflictTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    App.Service.Unlock(_entry, alt);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, App.Describe(ex), Loc.T("UnlockFailedTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Opened from the shell the window is not modal and has no dialog result.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }

        /// <summary>Closes also when shown without ShowDialog, where IsCancel does nothing.</summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
