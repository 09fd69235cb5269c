/*
 * Shows the free-versus-Pro upgrade offer and carries out the purchase or restore. The constructor
 * fills every label from localized strings, and on load PrepareAsync checks whether in-app Store
 * buying is possible and puts the price on the Buy button. Buy goes through the Store when it is
 * usable and otherwise opens the payment page, Restore re-reads the licence, and any route that
 * ends in Pro closes the window with a true result. The _busy flag, set around each store or
 * licence call, turns repeated clicks into no-ops.
 */
using System;
using System.Diagnostics;
using System.Windows;
using FolderLocker.App.Localization;
using FolderLocker.App.Licensing;
using FolderLocker.Core.Licensing;

namespace FolderLocker.App;

public partial class UpgradeWindow : Window
{
    private const string StoreProductId = "YOUR_STORE_PRODUCT_ID";

    private readonly bool _stealth;
    private bool _busy;
    /// <summary>
    /// Stays false until PrepareAsync has run, so a Buy click before loading finishes opens the
    /// payment page.
    /// </summary>
    private bool _storeUsable;

    public UpgradeWindow(bool stealth = false)
    {
        InitializeComponent();
        this.ApplyLanguageFlow();
        _stealth = stealth;

        // The free plan's limit for the mode fills the placeholder in the localized title.
        HeaderText.Text = Loc.Format(stealth ? "UpTitleStealthFormat" : "UpTitleNormalFormat",
            stealth ? LicenseManager.FreeStealthLimit : LicenseManager.FreeNormalLimit);
        IntroText.Text = Loc.T("UpIntro");
        FreeName.Text = Loc.T("UpFreeName");
        ProName.Text = Loc.T("UpProName");
        FreeFeatures.Text = Loc.Format("UpFreeFeaturesFormat", LicenseManager.FreeNormalLimit, LicenseManager.FreeStealthLimit);
        ProFeatures.Text = Loc.T("UpProFeatures");
        BuyButton.Content = Loc.T("UpBuyGeneric");
        LaterButton.Content = Loc.T("UpLater");
        RestoreHint.Text = Loc.T("UpRestoreHint");
        RestoreLink.Content = Loc.T("UpRestore");
        StoreLink.Content = Loc.T("UpBuyOnStore");

        Loaded += async (_, _) => await PrepareAsync();
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || App.License is null) return;

        if (!_storeUsable)
        {
            OpenPaymentPage();
            return;
        }

        SetBusy(true);
        try
        {
            var outcome = await App.License.PurchaseAsync();
            switch (outcome.Status)
            {
                case PurchaseStatus.Success:
                case PurchaseStatus.AlreadyOwned:
                    ShowStatus(Loc.T("UpThanks"));
                    CloseWithResult(true);
                    break;
                // Cancelling just clears any earlier status.
                case PurchaseStatus.Cancelled:
                    ShowStatus(null);
                    break;
                // Unavailable and other failures reveal the Store link as a second route; a
                // failure's own message is preferred over the generic text.
                case PurchaseStatus.Unavailable:
                    ShowStatus(Loc.T("UpStoreUnavailable"));
                    ShowStoreLink();
                    break;
                default:
                    ShowStatus(outcome.Message ?? Loc.T("UpPurchaseFailedGeneric"));
                    ShowStoreLink();
                    break;
            }
        }
        finally
        {
            // Runs even when the purchase throws, so the buttons are re-enabled.
            SetBusy(false);
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || App.License is null) return;
        SetBusy(true);
        try
        {
            await App.RefreshLicenseAsync();
            // Read after the refresh completes, so the result reflects the freshly loaded licence.
            if (App.License.IsPro)
            {
                ShowStatus(Loc.T("UpThanks"));
                CloseWithResult(true);
            }
            else
            {
                ShowStatus(Loc.T("UpRestoreFailed"));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Buying in-app needs the Store; the price, when the licence can tell it, goes on the Buy
    /// button.
    /// </summary>
    private async System.Threading.Tasks.Task PrepareAsync()
    {
        if (App.License is null) return;
        _storeUsable = App.License.CanPurchaseInApp;
        var price = await App.License.GetPriceTextAsync();
        if (!string.IsNullOrWhiteSpace(price)) BuyButton.Content = Loc.Format("UpBuyFormat", price);
    }

    private void Later_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);

    private async void Key_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new ActivationWindow { Owner = this };
        // If the modal dialog cannot be shown, the activation window is opened non-modally
        // instead.
        try
        {
            dialog.ShowDialog();
        }
        catch (InvalidOperationException)
        {
            dialog.Show();
        }
        // Success is taken from the dialog's result or from the licence being Pro; otherwise the
        // licence is re-read without closing.
        if (dialog.DialogResult == true || (App.License?.IsPro ?? false))
            CloseWithResult(true);
        else
            await App.RefreshLicenseAsync();
    }

    private void Store_Click(object sender, RoutedEventArgs e) => OpenStorePage();

    private static void OpenPaymentPage()
    {
        try { Process.Start(new ProcessStartInfo(PortableLicenseConfig.PaymentUrl) { UseShellExecute = true }); }
        catch { }
    }

    private void ShowStoreLink()
    {
        StoreLink.Visibility = Visibility.Visible;
    }

    private static void OpenStorePage()
    {
        // Tries the Store app's product page first, then the web listing if launching that
        // protocol throws; failures are swallowed so a click never crashes the window.
        try { Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?productid=" + StoreProductId) { UseShellExecute = true }); }
        catch
        {
            try { Process.Start(new ProcessStartInfo("https://apps.microsoft.com/detail/" + StoreProductId) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BuyButton.IsEnabled = !busy;
        // The Later and key buttons stay enabled; Key_Click checks _busy itself.
        RestoreLink.IsEnabled = !busy;
    }

    private void ShowStatus(string? text)
    {
        StatusText.Text = text ?? string.Empty;
        // A null or empty text hides the status line entirely, so it takes no layout space.
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CloseWithResult(bool pro)
    {
        // DialogResult is only valid while modal; guard in case the window
        // ended up shown non-modally.
        try { DialogResult = pro; }
        catch (InvalidOperationException) { Close(); }
    }
}
