/*
 * Builds the recovery window, which stays locked behind an overlay until an OS identity check
 * passes. After that it lists the locked entries and their recovery codes, and lets the user copy
 * a code, export all codes to a text file, restore a selected entry, or scan a folder or drive for
 * backup copies. The single `_verified` flag decides what `Refresh` loads, what `ApplyState` shows
 * and which handlers act. `_scanning` also disables the action buttons while a background scan
 * runs. Most actions end with `ApplyState` and then `Refresh`, so the list and the status line
 * always match the current flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using FolderLocker.Compat;
using FolderLocker.Core;
using FolderLocker.Core.Model;
using FolderLocker.Core.Security;
using FolderLocker.Core.Storage;
using FolderLocker.App;
using FolderLocker.App.Localization;

namespace FolderLocker.Recovery
{
    /// <summary>
    /// Standalone recovery window. It lists the locked folders with their recovery
    /// codes once the OS identity check has succeeded. From here the user can copy
    /// or export the codes, put a selected folder back at its original path, and
    /// scan a folder or drive for missing backup copies.
    /// </summary>
    public partial class RecoveryWindow : Window
    {
        /// <summary>
        /// Shared by every action; the store is loaded once in the constructor, and the service
        /// wraps that same store instance.
        /// </summary>
        private readonly LockService _service;
        private readonly LockStore _store;
        /// <summary>
        /// False until `IdentityGate` reports Success, and reset to false by any later failed or
        /// thrown check, so a failed re-verify locks the window again.
        /// </summary>
        private bool _verified;
        /// <summary>
        /// Stays false while `InitLanguageBox` sets `SelectedValue`, so the selection change that
        /// causes does not run a language switch during construction.
        /// </summary>
        private bool _languageReady;

        public RecoveryWindow()
        {
            // The `PreferredRoot` assignment below happens before `LockStore` is created and
            // loaded, so the load already sees the configured root.
            InitializeComponent();
            // Find the vault where the MAIN app actually keeps things (it may be a
            // relocated vault file, or a custom root) — never a hard-coded default.
            VaultService.PreferredRoot = string.IsNullOrWhiteSpace(AppSettings.Current.VaultRoot)
                ? null
                : AppSettings.Current.VaultRoot;

            WindowFlow.ApplyLanguageFlow(this);
            _store = new LockStore();
            // Any load failure is kept in `LastLoadError`, which `ApplyTexts` shows in place of
            // the store paths.
            _store.Load();
            _service = new LockService(_store);
            InitLanguageBox();
            // Texts first, then state, then list: `ApplyState` writes the status line, and
            // `Refresh` may then replace it with the empty-list notice.
            ApplyTexts();
            ApplyState();
            Refresh();

            // Auto-prompt as soon as the window appears (gated OS identity check).
            Loaded += (_, __) => TryVerify();
        }

        /// <summary>Populates the switcher from Available (CurrentCode is already set).</summary>
        private void InitLanguageBox()
        {
            LanguageBox.ItemsSource = LocalizationManager.Available;
            LanguageBox.DisplayMemberPath = "DisplayName";
            LanguageBox.SelectedValuePath = "Code";
            LanguageBox.SelectedValue = LocalizationManager.CurrentCode;
            // If the current code is not among `Available`, nothing matches and the index stays
            // -1, so the default language is selected instead.
            if (LanguageBox.SelectedIndex < 0)
            {
                LanguageBox.SelectedValue = LocalizationManager.DefaultCode;
            }

            _languageReady = true;
        }

        /// <summary>Language switched at runtime: update the resources + in-place texts.</summary>
        private void LanguageBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_languageReady)
            {
                return;
            }

            // The pattern also rejects a null selection, and choosing the language already active
            // does nothing.
            if (LanguageBox.SelectedValue is not string code || code == LocalizationManager.CurrentCode)
            {
                return;
            }

            if (!LocalizationManager.Switch(code))
            {
                return;
            }

            // Runs the same steps as the constructor, so the flow direction, texts, state and list
            // are all rebuilt for the new language.
            WindowFlow.ApplyLanguageFlow(this);
            ApplyTexts();
            ApplyState();
            Refresh();
        }

        private void ApplyTexts()
        {
            // `TitleText` and `StoreText` both reuse this composed title, so they must be set
            // after it.
            Title = Rec.T("RecTitle") + " " + Rec.Version; // version beside localized title
            TitleText.Text = Title;
            SubtitleText.Text = Rec.T("RecSubtitle");
            LanguageLabel.Text = Rec.T("LabelLanguage");
            ColName.Header = Rec.T("RecColName");
            ColKind.Header = Rec.T("ColumnKind");
            ColPath.Header = Rec.T("RecColPath");
            ColCode.Header = Rec.T("RecColCode");
            ScanButton.Content = Rec.T("RecBtnScan");
            RefreshButton.Content = Rec.T("RecBtnRefresh");
            CopyButton.Content = Rec.T("RecBtnCopy");
            ExportButton.Content = Rec.T("RecBtnExport");
            UnlockButton.Content = Rec.T("RecBtnUnlock");
            CloseButton.Content = Rec.T("RecBtnClose");
            VerifyButton.Content = Rec.T("RecVerify");
            CancelScanButton.Content = Rec.T("RecScanCancel");
            // Shows a dash when no store path is known, and otherwise one path per line.
            var store = _store.StorePaths.Count == 0 ? "—" : string.Join(Environment.NewLine, _store.StorePaths);
            // A non-null `LastLoadError` replaces the path list with the failure text.
            StoreText.Text = Title + Environment.NewLine
                             + (_store.LastLoadError == null
                                 ? Rec.F("RecStoreOk", store)
                                 : Rec.F("RecStoreFail", _store.LastLoadError));
            LockTitleText.Text = Rec.T("RecLockTitle");
            LockBodyText.Text = Rec.T("RecLockBody");
            OverlayVerifyButton.Content = Rec.T("RecLockAction");
        }

        /// <summary>
        /// Builds a new row list from `LockedEntries` on each call, so it also drops entries that a
        /// restore or scan has changed.
        /// </summary>
        private void Refresh()
        {
            // Don't enumerate the vault until the identity is verified (confidential).
            var rows = _verified
                ? _service.LockedEntries.Select(e => new Row(e)).ToList()
                : new List<Row>();
            EntryList.ItemsSource = rows;
            // The empty-vault notice appears only when verified, and it overwrites whatever
            // `ApplyState` last wrote to the status line.
            if (_verified && rows.Count == 0)
            {
                WarnText.Text = Rec.T("RecEmpty");
            }
        }

        // -------------------- Identity gate (blocking overlay) --------------------

        /// <summary>Manual Verify button (re-run the identity check).</summary>
        private void Verify_Click(object sender, RoutedEventArgs e) => TryVerify();

        /// <summary>
        /// Declared `async void` because it runs as an event handler, so every exception must be
        /// caught here; the catch below handles that.
        /// </summary>
        private async void TryVerify()
        {
            try
            {
                // The window handle makes this window the owner of the identity prompt.
                var outcome = await IdentityGate.ConfirmAsync(
                    new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    Rec.F("GateMessageFormat", Environment.UserName),
                    Rec.T("GateCaption"));

                // Any status other than Success counts as not verified. State and list are
                // refreshed before any message appears, so the overlay is correct behind the
                // dialog.
                _verified = outcome.Status == IdentityStatus.Success;
                ApplyState();
                Refresh();

                // A successful check, or one the user cancelled, shows no message; a cancel leaves
                // the overlay in place.
                if (_verified || outcome.Status == IdentityStatus.Cancelled)
                {
                    return;
                }

                // An Unavailable status uses its own message. Otherwise the credential result
                // decides: a wrong account names both the typed account ("?" if none was typed)
                // and the current one, and unknown results fall back to the Unavailable text.
                string message = outcome.Status == IdentityStatus.Unavailable
                    ? Rec.F("GateUnavailableFormat", outcome.Detail ?? string.Empty)
                    : outcome.Credential switch
                    {
                        CredentialGateResult.WrongAccount => Rec.F("GateWrongAccountFormat",
                            string.IsNullOrEmpty(outcome.TypedAccount) ? "?" : outcome.TypedAccount,
                            WindowsCredentialGate.CurrentAccountName),
                        CredentialGateResult.TooManyAttempts => Rec.T("GateTooMany"),
                        CredentialGateResult.WrongPassword => Rec.F("GateWrongFormat", outcome.Detail ?? string.Empty),
                        _ => Rec.F("GateUnavailableFormat", outcome.Detail ?? string.Empty),
                    };
                MessageBox.Show(this, message, Rec.T("GateCaption"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // An exception during the check keeps the window locked, just like a failed check.
                _verified = false;
                ApplyState();
                Refresh();
                MessageBox.Show(this, Rec.F("GateUnavailableFormat", ex.Message), Rec.T("GateCaption"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ApplyState()
        {
            // Overlay covers the content until verified.
            LockOverlay.Visibility = _verified ? Visibility.Collapsed : Visibility.Visible;
            EntryList.Visibility = _verified ? Visibility.Visible : Visibility.Collapsed;
            StoreText.Visibility = _verified ? Visibility.Visible : Visibility.Collapsed;
            VerifyButton.Visibility = _verified ? Visibility.Collapsed : Visibility.Visible;
            // The action buttons need both a verified identity and no running scan. Verify is
            // blocked only by a scan, so it stays usable while the overlay is up.
            bool canAct = _verified && !_scanning;
            ScanButton.IsEnabled = canAct;
            RefreshButton.IsEnabled = canAct;
            CopyButton.IsEnabled = canAct;
            ExportButton.IsEnabled = canAct;
            UnlockButton.IsEnabled = canAct;
            VerifyButton.IsEnabled = !_scanning;
            ScanPanel.Visibility = _scanning ? Visibility.Visible : Visibility.Collapsed;

            // Resets the status line on every call, which clears earlier copy, restore or scan
            // messages.
            WarnText.Text = _verified
                ? Rec.F("RecVerifiedFormat", WindowsCredentialGate.CurrentAccountName)
                : Rec.T("RecCodeHiddenHint");
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not a `Row`.
        /// </summary>
        private Row? Selected { get => EntryList.SelectedItem as Row; }

        private void Copy_Click(object sender, RoutedEventArgs e) => CopyCode(Selected);

        private void EntryList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CopyCode(Selected);

        /// <summary>
        /// Copies only the selected locked folder's recovery code to the clipboard.
        /// If the clipboard is unavailable, the code is shown in a message box instead.
        /// </summary>
        private void CopyCode(Row? row)
        {
            if (row == null)
            {
                MessageBox.Show(this, Rec.T("RecSelectFirst"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Entries with no code get an informational message instead of an empty clipboard
            // write.
            if (string.IsNullOrEmpty(row.Entry.RecoveryCode))
            {
                MessageBox.Show(this, Rec.T("RecNoCode"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // `Clipboard.SetText` can throw when another process holds the clipboard. The
                // catch then shows the code in a message box, so the user can still read it.
                Clipboard.SetText(row.Entry.RecoveryCode);
                WarnText.Text = Rec.T("RecCopied");
            }
            catch
            {
                MessageBox.Show(this, row.Entry.RecoveryCode, Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Exports a plain-text report of every locked folder (path, lock time, and
        /// recovery code) to a user-chosen .txt file. Reading only — never touches the
        /// locked folders themselves. Gated on the OS identity check like everything else.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries a local timestamp to the minute, so exports made in
            // different minutes get different names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Rec.T("RecExportTitle"),
                FileName = "FolderLocker-Recovery-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt",
                DefaultExt = ".txt",
                Filter = "Text (*.txt)|*.txt",
            };
            // `ShowDialog` returns a nullable bool; both false (cancel) and null count as not
            // chosen.
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // `UTF8Encoding(true)` writes a byte order mark at the start of the file.
                File.WriteAllText(dlg.FileName, BuildReport(), new UTF8Encoding(true));
                MessageBox.Show(this, Rec.F("RecExportDone", dlg.FileName), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // `Describe` turns a `FolderLockerException` into its localized text and shows the
                // plain message for any other exception.
                MessageBox.Show(this, Describe(ex), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Manually puts the SELECTED locked folder back at its ORIGINAL path (with the
        /// exact locked content, the same way <see cref="LockService.Unlock"/> does) and
        /// removes it from the lock list: select a row, click Unlock, confirm, done.
        /// </summary>
        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here, in addition to the disabled button, so the handler does nothing
            // without a verified identity however it is called.
            if (!_verified)
            {
                return;
            }

            var row = Selected;
            if (row == null)
            {
                MessageBox.Show(this, Rec.T("RecSelectFirst"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // No is the default button, so pressing Enter does not start a restore.
            if (MessageBox.Show(this,
                    Rec.F("RecUnlockConfirm", row.Entry.DisplayName, row.Entry.OriginalPath),
                    Rec.T("RecUnlockTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                var restored = UnlockRow(row.Entry);
                // An empty result is how `UnlockRow` reports a declined alternative restore, so
                // the list and status line stay unchanged.
                if (restored.Length == 0)
                {
                    return; // alternative restore declined — leave the entry protected
                }

                Refresh();
                // Set after `Refresh` because restoring the last entry would otherwise leave the
                // empty-vault notice in place of this message.
                WarnText.Text = Rec.F("RecUnlockDone", row.Entry.DisplayName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Describe(ex), Rec.T("RecUnlockTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Restores one entry, and — crucially — does NOT abandon it if the original
        /// folder name has come to exist again: it OFFERS to restore to a suffixed
        /// sibling instead, so nothing is left unrecoverable. Returns "" only if that
        /// alternative restore is declined; anything else restores normally.
        /// </summary>
        private string UnlockRow(LockEntry entry)
        {
            try
            {
                // Only the occupied-target error is handled below; every other exception goes up
                // to `Unlock_Click`.
                return _service.Unlock(entry);
            }
            catch (FolderLockerException ex) when (ex.Key == "ErrTargetOccupied")
            {
                // The suggested path uses the localized name suffix. If the user agrees, the
                // second `Unlock` call targets it, and any error from that call also goes up to
                // the caller.
                var alt = LockService.SuggestRestorePath(entry, Rec.T("RestoreNameSuffix"));
                var ask = MessageBox.Show(this,
                    Rec.F("UnlockConflictAsk", entry.OriginalPath, alt),
                    Rec.T("UnlockConflictTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                return ask == MessageBoxResult.Yes ? _service.Unlock(entry, alt) : string.Empty;
            }
        }

        // -------------------- Deep scan (drive → Recovery) --------------------

        private bool _scanning;
        /// <summary>
        /// Non-null only while `RunScanAsync` runs, so Cancel has nothing to act on outside a scan.
        /// </summary>
        private System.Threading.CancellationTokenSource? _scanCts;

        /// <summary>Pick a folder/drive, scan it for backup copies, and recover what's found.</summary>
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second scan starting while one is running, as well as use before
            // verification.
            if (!_verified || _scanning)
            {
                return;
            }

            var folder = FolderPicker.Pick(
                new System.Windows.Interop.WindowInteropHelper(this).Handle, Rec.T("RecScanPick"));
            if (folder == null)
            {
                return; // cancelled
            }

            // `RunScanAsync` handles its own errors, so nothing escapes this `async void` handler.
            await RunScanAsync(folder);
        }

        /// <summary>
        /// The null-conditional call makes Cancel a no-op when no scan is running, or after the
        /// token source has been disposed and cleared.
        /// </summary>
        private void CancelScan_Click(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

        private async System.Threading.Tasks.Task RunScanAsync(string folder)
        {
            // The flag is set and `ApplyState` called before the scan starts, so the action
            // buttons are disabled and the scan panel shows from the first moment.
            _scanning = true;
            _scanCts = new System.Threading.CancellationTokenSource();
            ApplyState();
            ScanStatusText.Text = Rec.F("RecScanRunning", 0);

            // `Progress<T>` is created on the UI thread, so each file-count report runs back on
            // that thread and can update the text block directly.
            var progress = new System.Progress<ScanProgress>(p =>
                ScanStatusText.Text = Rec.F("RecScanRunning", p.Files));

            ScanReport report;
            try
            {
                var token = _scanCts.Token;
                // The scan runs on a pool thread to keep the window responsive. A token cancelled
                // before the task starts makes `Task.Run` throw, and the catch turns that into an
                // error report.
                report = await System.Threading.Tasks.Task.Run(
                    () => RecoveryScanner.Scan(_service, folder, progress, token), token);
            }
            catch (Exception ex)
            {
                // Any exception becomes a report carrying only the root and the message, which
                // `ShowReport` displays as a failure.
                report = new ScanReport { Root = folder, Error = ex.Message };
            }
            finally
            {
                _scanning = false;
                // Disposed and cleared in the finally block so that a later Cancel click cannot
                // reach a disposed token source. The list is refreshed because the scan may have
                // recovered entries.
                _scanCts?.Dispose();
                _scanCts = null;
                ApplyState();
                Refresh();
            }

            ShowReport(report);
        }

        private void ShowReport(ScanReport r)
        {
            // An error report shows only the failure line, even if partial counts exist.
            if (r.Error != null)
            {
                WarnText.Text = Rec.F("RecScanFailed", r.Error);
                return;
            }

            var lines = new List<string>();
            // Lines build up in a fixed order: a cancel notice, then vault findings in volume
            // mode, then tree counts, then the recovered total. For example, a cancelled scan that
            // recovered 3 entries and scanned no directories yields two lines, the cancel notice
            // and the done line, each with the count 3.
            if (r.Cancelled)
            {
                lines.Add(Rec.F("RecScanCancelled", r.Recovered));
            }
            if (r.VolumeMode)
            {
                if (r.VaultRoots.Count == 0)
                {
                    lines.Add(Rec.T("RecScanNoVault"));
                }
                else
                {
                    foreach (var root in r.VaultRoots)
                    {
                        // Each vault root is listed with the same overall `VaultDirs` count.
                        lines.Add(Rec.F("RecScanVaultLine", root, r.VaultDirs));
                    }

                    if (r.OrphanVaultDirs > 0)
                    {
                        lines.Add(Rec.F("RecScanOrphanLine", r.OrphanVaultDirs));
                        lines.Add(Rec.T("RecScanDeep"));
                    }
                    if (r.MissingVaultDirs > 0)
                    {
                        lines.Add(Rec.F("RecScanMissingLine", r.MissingVaultDirs));
                    }
                }
            }
            if (r.DirsScanned > 0)
            {
                lines.Add(Rec.F("RecScanTreeLine", r.FilesScanned, r.DirsScanned));
            }
            if (r.Recovered > 0)
            {
                lines.Add(Rec.F("RecScanDone", r.Recovered));
            }

            // When nothing was added (no error, no cancel, no vault mode, no directories, nothing
            // recovered), a single no-result message is shown.
            WarnText.Text = lines.Count == 0 ? Rec.T("RecScanNoResult") : string.Join(Environment.NewLine, lines);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Builds the plain-text recovery report for <see cref="Export_Click"/>: one
        /// block per locked folder with its original path, when it was locked (local
        /// time), and its recovery code. Export only — never touches the folders.
        /// </summary>
        private string BuildReport()
        {
            // Reads the same `LockedEntries` that `Refresh` uses. It only builds text and changes
            // no entry.
            var entries = _service.LockedEntries;
            var sb = new StringBuilder();
            sb.AppendLine(Rec.T("RecTxtTitle"));
            // A line of 46 equals signs underlines the report title.
            sb.AppendLine(new string('=', 46));
            sb.AppendLine(Rec.T("RecTxtGenerated") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(Rec.T("RecTxtMachine") + ": " + Environment.MachineName);
            sb.AppendLine(Rec.T("RecTxtUser") + ": " + Environment.UserDomainName + "\\" + Environment.UserName);
            sb.AppendLine(Rec.T("RecTxtStore") + ": " + _store.StorePath);
            sb.AppendLine(Rec.F("RecTxtCount", entries.Count));
            sb.AppendLine();

            if (entries.Count == 0)
            {
                sb.AppendLine(Rec.T("RecTxtNone"));
            }
            else
            {
                // Entries are numbered from 1 in the order `LockedEntries` returns them.
                int i = 1;
                foreach (var entry in entries)
                {
                    sb.AppendLine("[" + (i++) + "] " + entry.DisplayName);
                    sb.AppendLine("    " + Rec.T("RecTxtPath") + ": " + entry.OriginalPath);
                    // `CreatedUtc` is converted to the machine's local time before formatting, so
                    // the report shows local lock times.
                    sb.AppendLine("    " + Rec.T("RecTxtLockedAt") + ": " + entry.CreatedUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    // A missing code prints the same "none" text used when there are no entries.
                    sb.AppendLine("    " + Rec.T("RecTxtCode") + ": " + (string.IsNullOrEmpty(entry.RecoveryCode) ? Rec.T("RecTxtNone") : entry.RecoveryCode));
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        private static string Describe(Exception ex)
        {
            // Exceptions of other types show their raw `Message`.
            if (ex is not FolderLockerException fl)
            {
                return ex.Message;
            }

            var text = Rec.T(fl.Key);
            try
            {
                // The localized text works as a format string for the exception's arguments. If it
                // has more placeholders than there are arguments, `string.Format` throws
                // `FormatException`, and the unformatted text is shown instead.
                return string.Format(CultureInfo.CurrentCulture, text, fl.Args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>Row model for the read-only locked-files list.</summary>
        private sealed class Row
        {
            public Row(LockEntry entry) { Entry = entry; }

            public LockEntry Entry { get; }

            public string Name => Entry.DisplayName;

            /// <summary>
            /// Only Stealth mode gets its own label; every other mode shows as normal.
            /// </summary>
            public string Kind => Entry.Mode == LockMode.Stealth ? Rec.T("ModeStealth") : Rec.T("ModeNormal");

            public string Path => Entry.OriginalPath;

            /// <summary>
            /// An empty or missing code shows as a dash in the list, while `CopyCode` refuses to
            /// copy it.
            /// </summary>
            public string Code => string.IsNullOrEmpty(Entry.RecoveryCode) ? "—" : Entry.RecoveryCode;
        }
    }
}
