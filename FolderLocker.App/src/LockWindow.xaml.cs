using System;
using System.Windows;
using System.Windows.Controls;
using FolderLocker.App.Localization;
using FolderLocker.Compat;
using FolderLocker.Core;
using FolderLocker.Core.Licensing;
using FolderLocker.Core.Model;

namespace FolderLocker.App
{
    public partial class LockWindow : Window
    {
        private readonly bool _stealth;

        /// <param name="folderPath">Optional path prefilled into the field.</param>
        /// <param name="stealth">Open straight in "hide this folder" mode (the shell menu uses it).</param>
        public LockWindow(string? folderPath, bool stealth = false)
        {
            InitializeComponent();
            WindowFlow.ApplyLanguageFlow(this);
            _stealth = stealth;

            HeaderText.Text = Loc.T(stealth ? "LockHeaderStealth" : "LockHeader");
            IntroText.Text = Loc.T(stealth ? "LockIntroStealth" : "LockIntro");
            HelloCheck.IsChecked = AppSettings.Current.AllowHelloByDefault;

            UpdateQuotaHint();

            // Trimmed the same way as in Lock_Click, so a quoted path from the shell menu fits the
            // field.
            if (!string.IsNullOrWhiteSpace(folderPath))
                PathBox.Text = folderPath.Trim().Trim('"');
        }

        private void UpdateQuotaHint()
        {
            var license = App.License;
            var mode = _stealth ? LockMode.Stealth : LockMode.Normal;
            if (license == null || license.IsPro)
            {
                QuotaHint.Text = Loc.T("LockQuotaHintPro");
                return;
            }
            LockAllowance allowance = license.CheckLock(mode, App.Service.LockedEntries);
            // At zero remaining the hint switches to the limit message, which is worded
            // differently for hidden folders.
            QuotaHint.Text = allowance.Remaining > 0
                ? Loc.Format("LockQuotaHintFormat", allowance.Remaining)
                : Loc.Format(_stealth ? "UpTitleStealthFormat" : "UpTitleNormalFormat", allowance.Limit);
        }

        /// <summary>
        /// Picks the folder with the shell's folder picker, starting from whatever is in the field.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            string? folder = FolderPicker.Pick(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                Loc.T("LabelFolder"),
                PathBox.Text);
            if (folder != null)
                PathBox.Text = folder;
        }

        /// <summary>True when locking succeeded.</summary>
        public bool Succeeded { get; private set; }

        private void Finish(bool ok)
        {
            Succeeded = ok;
            // A window shown with Show() rather than ShowDialog() has no dialog result — opened
            // from a button whose whole point is staying open, for instance. Close instead of
            // poking a dead DialogResult.
            try { DialogResult = ok; } catch (InvalidOperationException) { Close(); }
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            // Quotes are stripped because paths pasted from Explorer's "Copy as path" arrive
            // wrapped in them.
            string path = PathBox.Text.Trim().Trim('"');
            if (path.Length == 0)
            {
                MessageBox.Show(Loc.T("MsgSelectFolder"), Loc.T("ErrorTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A blank hint is stored as null rather than as whitespace.
            string? hint = string.IsNullOrWhiteSpace(HintBox.Text) ? null : HintBox.Text.Trim();
            var mode = _stealth ? LockMode.Stealth : LockMode.Normal;

            // Free tier: a small number of locked folders. Past that, this is the moment we
            // explain it — as the thing someone is reaching for, not as a wall at the door.
            if (!EnsureQuota(mode)) return;

            try
            {
                App.Service.Lock(path, PasswordBox.Password, hint, HelloCheck.IsChecked == true, mode);
            }
            catch (FolderLockerException ex) when (ex.Key == "ErrLockedTwin")
            {
                // A folder with this name was locked before. Locking again from here would
                // overwrite that original — silently. Say so, and let them unlock the earlier
                // one first under another name.
                if (!TryResolveLockedTwin(path)) return;
                // The retry repeats the same arguments once; if it hits the twin again it reaches
                // the generic message instead of a second prompt.
                try { App.Service.Lock(path, PasswordBox.Password, hint, HelloCheck.IsChecked == true, mode); }
                catch (Exception again)
                {
                    MessageBox.Show(App.Describe(again), Loc.T("LockFailedTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(App.Describe(ex), Loc.T("LockFailedTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Finish(true);
        }

        // Restoring the earlier lock of a same‑named folder is exactly what the unlock window is
        // for. We offer a non‑colliding restore name by default — the one move that never
        // overwrites anything.
        private bool TryResolveLockedTwin(string path)
        {
            var prior = App.Service.FindLockedTwin(path);
            if (prior == null) return false;

            // This suggested name is only shown in the prompt; the unlock window makes the final
            // choice of where the folder goes.
            string restoreTo = LockService.SuggestRestorePath(prior, Loc.T("RestoreNameSuffix"));
            var ask = MessageBox.Show(this,
                Loc.Format("LockTwinAsk", path, restoreTo),
                Loc.T("LockTwinTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return false;

            var unlock = new UnlockWindow(prior) { Owner = this };
            // Only a confirmed unlock counts as resolved; closing the unlock window ends the
            // attempt.
            return unlock.ShowDialog() == true;
        }

        /// <summary>False means stop: they're at the limit and have been shown the door.</summary>
        private bool EnsureQuota(LockMode mode)
        {
            var license = App.License;
            // With no license loaded no limit is enforced, the same as Pro.
            if (license == null || license.IsPro) return true;   // nothing to enforce

            LockAllowance allowance = license.CheckLock(mode, App.Service.LockedEntries);
            if (allowance.Allowed) return true;

            var upgrade = new UpgradeWindow(mode == LockMode.Stealth) { Owner = this };
            // A true dialog result is read as having upgraded, so the lock goes ahead in the same
            // click.
            return upgrade.ShowDialog() == true;  // false = closed/cancelled → don't lock
        }

        /// <summary>
        /// Finish also covers a window shown without ShowDialog, where setting DialogResult throws.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(false);
    }
}
