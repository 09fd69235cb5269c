/*
 * A WPF dialog that sends the typed key to PortableLicenseProvider to activate, or asks it to
 * deactivate, and then has App refresh the licence so LicenseManager takes up the new mode. Each
 * handler disables both buttons first and enables them again in a finally block, so they come back
 * after an early return or an exception too.
 */
using System;
using System.Windows;
using FolderLocker.App.Licensing;
using FolderLocker.App.Localization;

namespace FolderLocker.App
{
    /// <summary>The portable edition's licence view: activates or deactivates a key on this machine.</summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            WindowFlow.ApplyLanguageFlow(this);
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            try
            {
                var outcome = await PortableLicenseProvider.ActivateAsync(KeyBox.Text);
                // On failure the window stays open, so the key can be corrected and sent again.
                if (outcome != ActivationOutcome.Succeeded)
                {
                    // ActivationInvalidKey, ActivationLimitReached, ActivationNetworkError, ActivationFailed.
                    ShowStatus(Loc.T("Activation" + outcome));
                    return;
                }
                // The refresh is awaited before closing, so the code that opened the dialog sees
                // the new mode as soon as it returns.
                await App.RefreshLicenseAsync();
                // Setting DialogResult throws InvalidOperationException when the window was shown
                // with Show instead of ShowDialog; the window is then just closed.
                try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            try
            {
                var done = await PortableLicenseProvider.DeactivateAsync();
                // The refresh runs whether or not deactivation worked, so the shown mode follows
                // the provider either way.
                await App.RefreshLicenseAsync();
                ShowStatus(Loc.T(done ? "ActivationDeactivated" : "ActivationNotDeactivated"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void SetBusy(bool busy)
        {
            ActivateButton.IsEnabled = !busy;
            DeactivateButton.IsEnabled = !busy;
        }

        private void ShowStatus(string text)
        {
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
        }
    }
}
