/*
 * Runs a license management window. On load it shows the assembly version and a status card built
 * from LicenseService.GetOrActivateStatus. It then lets the user activate with a typed key or
 * deactivate the current license, with each service call running on a worker task. Each successful
 * activation or deactivation sets LicenseChanged and redraws the card, while failures appear
 * inline or in a message box. RefreshStatus and SetCard share the card controls and the key input
 * section, whose visibility SetCard resets on every call.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CombinedPrintScheduler.Licensing;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// חלון ניהול רישיון מלא — הפעלה / ביטול הפעלה / בדיקת סטטוס.
    /// </summary>
    public partial class LicenseManageWindow : Window
    {
        private const string PurchaseUrl = "https://vendor.example/purchase";
        private const string PortalUrl   = "https://app.cryptlex.com/me";

        /// <summary>
        /// נדלק כשהפעלה או ביטול הפעלה הסתיימו בהצלחה.
        /// </summary>
        public bool LicenseChanged { get; private set; } = false;

        /// <summary>
        /// FlowDirection and localized strings are applied right after InitializeComponent, while
        /// the version, status and keyboard focus wait for Loaded, when the window is laid out and
        /// can take focus.
        /// </summary>
        public LicenseManageWindow()
        {
            InitializeComponent();
            FlowDirection    = CombinedPrintScheduler.Localization.LanguageManager.GetFlowDirection();
            LoadLocalizedStrings();
            Loaded += (_, _) =>
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                TxtVersion.Text = $"v{v!.Major}.{v.Minor}.{v.Build}";
                RefreshStatus();
                TxtLicenseKey.Focus();
            };
        }

        private void LoadLocalizedStrings()
        {
            Title = Properties.Resources.LicenseManage_Title;
            TxtSubtitle.Text = Properties.Resources.LicenseManage_Subtitle;
            TxtActivatePrompt.Text = Properties.Resources.License_FullActivate_Prompt;
            TxtNoLicenseLabel.Text = Properties.Resources.License_NoKeyPrompt;
            LnkPurchase.Text = Properties.Resources.License_PurchaseLink_Full;
            TxtCloudLabel.Text = Properties.Resources.License_CloudPortalLabel;
            LnkPortal.Text = Properties.Resources.License_CloudPortalLink;
            BtnDeactivate.Content = Properties.Resources.License_DeactivateButton;
            // The check-mark prefix is added here in code, not inside the resource text.
            BtnActivate.Content = "✔  " + Properties.Resources.License_ActivateButton;
            BtnClose.Content = Properties.Resources.License_CloseButton;
        }

        // ── Refresh status card ──
        private void RefreshStatus()
        {
            try
            {
                // Any exception from the status call or from the formatting in the cases below
                // falls to the catch, which draws an error card instead of keeping the old one.
                var status = LicenseService.GetOrActivateStatus();
                switch (status.State)
                {
                    case LicenseService.LicenseState.Active:
                        var acCol = status.IsAutoCADEnabled ? "📐 AutoCAD  ✔" : "📐 AutoCAD  —";
                        var rvCol = status.IsRevitEnabled   ? "🏗 Revit  ✔"   : "🏗 Revit  —";
                        // SetCard shows the input section and hides the feature line, so this case
                        // changes those settings after calling it, not before.
                        SetCard("✅", Properties.Resources.License_FullActive, status.Message,
                            Color.FromRgb(0x0E, 0x2A, 0x18),
                            Color.FromRgb(0x4E, 0xC9, 0x80),
                            Color.FromRgb(0x88, 0xCC, 0xAA));
                        // One tick or dash per feature flag from the status, separated by spaces.
                        TxtStatusFeatures.Text       = acCol + "     " + rvCol;
                        TxtStatusFeatures.Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xE0, 0xC0));
                        TxtStatusFeatures.Visibility = Visibility.Visible;
                        LicenseInputSection.Visibility = Visibility.Collapsed;
                        BtnActivate.IsEnabled          = false;
                        BtnDeactivate.Visibility       = Visibility.Visible;
                        break;

                    case LicenseService.LicenseState.Trial:
                        // The title resource receives the remaining day count as its first
                        // placeholder; the detail uses the expiry date when known, and a purchase
                        // hint otherwise.
                        SetCard("⏱", string.Format(Properties.Resources.License_TrialActive_Title, status.DaysRemaining),
                            status.ExpiryDate.HasValue
                                ? string.Format(Properties.Resources.License_TrialExpiry_Detail, status.ExpiryDate)
                                : Properties.Resources.License_PurchaseBelow,
                            Color.FromRgb(0x28, 0x1C, 0x00),
                            Color.FromRgb(0xF0, 0xA0, 0x00),
                            Color.FromRgb(0xBB, 0x80, 0x00));
                        break;

                    case LicenseService.LicenseState.TrialExpired:
                        SetCard("⚠", Properties.Resources.License_TrialExpired_Title,
                            status.ExpiryDate.HasValue
                                ? string.Format(Properties.Resources.License_ExpiredAt_Detail, status.ExpiryDate)
                                : Properties.Resources.License_PurchaseToContinue,
                            Color.FromRgb(0x35, 0x10, 0x10),
                            Color.FromRgb(0xF4, 0x47, 0x47),
                            Color.FromRgb(0xCC, 0x88, 0x88));
                        break;

                    // Any other state uses the service message when there is one, and a generic
                    // enter-key-or-purchase prompt otherwise.
                    default:
                        SetCard("🔑", Properties.Resources.License_NotActivated,
                            string.IsNullOrEmpty(status.Message) ? Properties.Resources.License_EnterKeyOrPurchase : status.Message,
                            Color.FromRgb(0x1A, 0x1A, 0x2A),
                            Color.FromRgb(0xBF, 0xD9, 0xEA),
                            Color.FromRgb(0x88, 0x99, 0xAA));
                        break;
                }
            }
            catch
            {
                SetCard("⚠", Properties.Resources.License_CheckError, Properties.Resources.License_CheckErrorDetail,
                    Color.FromRgb(0x35, 0x10, 0x10),
                    Color.FromRgb(0xF4, 0x47, 0x47),
                    Color.FromRgb(0xCC, 0x88, 0x88));
            }
        }

        /// <summary>
        /// Builds new brushes on every call and always resets the feature line to hidden and the
        /// key input to visible, so a caller that wants otherwise must change them afterwards.
        /// </summary>
        private void SetCard(string icon, string title, string detail,
                              Color bgColor, Color fgColor, Color detailColor)
        {
            StatusCard.Background           = new SolidColorBrush(bgColor);
            TxtStatusIcon.Text              = icon;
            TxtStatusIcon.Foreground        = new SolidColorBrush(fgColor);
            TxtStatusTitle.Text             = title;
            TxtStatusTitle.Foreground       = new SolidColorBrush(fgColor);
            TxtStatusDetail.Text            = detail;
            TxtStatusDetail.Foreground      = new SolidColorBrush(detailColor);
            TxtStatusFeatures.Visibility    = Visibility.Collapsed;
            LicenseInputSection.Visibility  = Visibility.Visible;
        }

        // ── Events ──

        private void TxtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The placeholder overlay shows only while the box is empty, and any edit clears an
            // error that is showing.
            TxtPlaceholder.Visibility = string.IsNullOrEmpty(TxtLicenseKey.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            HideError();
        }

        private void TxtLicenseKey_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the click handler; the event args are passed as null, and that handler
            // never reads them.
            if (e.Key == Key.Enter || e.Key == Key.Return) BtnActivate_Click(BtnActivate, null!);
        }

        /// <summary>
        /// The key is trimmed, and blank input is rejected before SetBusy; ActivateWithKey returns
        /// null on success or an error text to display.
        /// </summary>
        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            var key = TxtLicenseKey.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowError(Properties.Resources.License_EnterKey);
                TxtLicenseKey.Focus();
                return;
            }

            SetBusy(true);
            HideError();

            // Runs on a thread-pool task; after the await, the handler resumes on the UI thread,
            // where it may touch controls again.
            var error = await System.Threading.Tasks.Task.Run(() =>
                LicenseService.ActivateWithKey(key));

            SetBusy(false);

            if (error == null)
            {
                LicenseChanged = true;
                RefreshStatus();
                // The key is cleared only on success, while on failure the text is selected so the
                // user can type over it.
                TxtLicenseKey.Clear();
            }
            else
            {
                ShowError(error);
                TxtLicenseKey.SelectAll();
                TxtLicenseKey.Focus();
            }
        }

        private void LnkPurchase_Click(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute lets the OS open the address with its default handler, and any
            // launch exception is swallowed so the click simply does nothing.
            try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
            catch { /* browser not available */ }
        }

        private void LnkPortal_Click(object sender, MouseButtonEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(PortalUrl) { UseShellExecute = true }); }
            catch { /* browser not available */ }
        }

        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first; any answer other than Yes leaves everything unchanged.
            if (MessageBox.Show(Properties.Resources.License_DeactivateConfirm,
                    "DalvoFen — " + Properties.Resources.License_Deactivate_Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Both buttons are disabled while deactivation runs, so an activation cannot start
            // alongside it.
            BtnDeactivate.IsEnabled = false;
            BtnActivate.IsEnabled   = false;

            var result = await System.Threading.Tasks.Task.Run(() =>
                LicenseService.Deactivate());

            // A null result means success; otherwise the string is the error text, shown in a
            // message box, and Deactivate is enabled again so the user can retry.
            if (result == null)
            {
                LicenseChanged = true;
                RefreshStatus();
            }
            else
            {
                MessageBox.Show(result, "DalvoFen — " + Properties.Resources.Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                BtnDeactivate.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ── Helpers ──
        private void SetBusy(bool busy)
        {
            // Toggles the button, the key box and the progress bar together, so the handler must
            // call it with false before it refocuses the key box.
            BtnActivate.IsEnabled       = !busy;
            TxtLicenseKey.IsEnabled     = !busy;
            PrgActivating.Visibility    = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowError(string msg)
        {
            TxtError.Text       = msg;
            TxtError.Visibility = Visibility.Visible;
        }

        private void HideError() => TxtError.Visibility = Visibility.Collapsed;
    }
}
