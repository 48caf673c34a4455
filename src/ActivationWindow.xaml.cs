/*
 * Gates startup on licensing by showing why the app cannot run, letting the user activate a key or
 * start a trial, and reporting the outcome as a dialog result. The constructor fills in localized
 * text and decides from the initial status whether the actions may be used at all, and the Loaded
 * handler then shows the version and the status box. Activation and trial calls run on a
 * background task while SetBusy locks the inputs. On success a short banner shows before the
 * window closes with DialogResult true, and App checks that result together with
 * ActivationSucceeded before it opens the main window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CombinedPrintScheduler.Licensing;
using CombinedPrintScheduler.Localization;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// Shown at launch whenever the current license status does not allow the app to run.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Opened through the shell by LnkPurchase_Click, so the system's registered handler opens
        /// it rather than the app.
        /// </summary>
        private const string PurchaseUrl = "https://licensing.example/purchase";

        /// <summary>
        /// Fixed for the window's lifetime, and SetBusy consults it, so after a busy period the
        /// action buttons never come back on when the initial state was an error.
        /// </summary>
        private readonly bool _canInteract;

        /// <summary>True when activation succeeded this session and the main window should open.</summary>
        public bool ActivationSucceeded { get; private set; }

        /// <param name="initialStatus">Status detected on load (e.g. why the app fell back here).</param>
        public ActivationWindow(LicenseService.LicenseStatus initialStatus)
        {
            InitializeComponent();
            FlowDirection = LanguageManager.GetFlowDirection();
            LoadLocalizedStrings();

            // Gate on whether the status is actionable before showing anything — in the System
            // Error case the buttons are disabled, so pointing the user at the license key prompt
            // would be contradictory.
            _canInteract = initialStatus.State != LicenseService.LicenseState.Error;

            // Focus only takes effect once the window is loaded, which is why the key box is
            // focused here rather than in the constructor.
            Loaded += (_, __) =>
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                TxtVersion.Text = $"v{ver!.Major}.{ver.Minor}.{ver.Build}";
                DisplayInitialStatus(initialStatus);

                if (_canInteract)
                    TxtLicenseKey.Focus();
            };
        }

        private void LoadLocalizedStrings()
        {
            Title                 = Properties.Resources.ActivationWindow_Title;
            TxtSubtitle.Text      = Properties.Resources.ActivationWindow_Subtitle;
            TxtKeyPrompt.Text     = Properties.Resources.License_HasKeyPrompt;
            TxtNoKeyPrompt.Text   = Properties.Resources.License_NoKeyPrompt;
            LnkPurchase.Text      = Properties.Resources.License_PurchaseLink;
            BtnTrial.Content      = "⏱  " + Properties.Resources.License_TrialButton;
            BtnActivate.Content   = "✔  " + Properties.Resources.License_ActivateButton;
            BtnExit.Content       = Properties.Resources.License_ExitButton;
        }

        private void DisplayInitialStatus(LicenseService.LicenseStatus status)
        {
            // Any state not listed here changes no button and leaves the status box as the XAML
            // defines it.
            switch (status.State)
            {
                case LicenseService.LicenseState.TrialExpired:
                    ShowStatusBorder(
                        icon:     "⏱",
                        label:    Properties.Resources.License_TrialExpiredLabel,
                        detail:   status.Message,
                        isError:  true);
                    // An expired trial cannot be started again, so only key activation remains.
                    BtnTrial.IsEnabled = false;
                    break;

                case LicenseService.LicenseState.NotActivated:
                    // An ordinary first run carries no message and shows no status box.
                    if (!string.IsNullOrWhiteSpace(status.Message))
                        ShowStatusBorder(
                            icon:    "⚠",
                            label:   Properties.Resources.License_NoActiveLicense,
                            detail:  status.Message,
                            isError: true);
                    break;

                case LicenseService.LicenseState.Error:
                    ShowStatusBorder(
                        icon:    "✖",
                        label:   Properties.Resources.License_SystemErrorLabel,
                        detail:  status.Message,
                        isError: true);
                    // Both actions are blocked, leaving only the purchase link and Exit.
                    BtnActivate.IsEnabled = false;
                    BtnTrial.IsEnabled    = false;
                    break;
            }
        }

        private void ShowStatusBorder(string icon, string label, string detail, bool isError)
        {
            // All three callers pass isError true, so only the first branch of each colour choice
            // is used.
            StatusBorder.Background = new SolidColorBrush(isError
                ? Color.FromRgb(0x35, 0x10, 0x10)
                : Color.FromRgb(0x10, 0x25, 0x10));

            TxtStateIcon.Foreground   = new SolidColorBrush(isError
                ? Color.FromRgb(0xF4, 0x47, 0x47)
                : Color.FromRgb(0x4E, 0xC9, 0xB0));
            TxtStateLabel.Foreground  = new SolidColorBrush(isError
                ? Color.FromRgb(0xF4, 0x47, 0x47)
                : Color.FromRgb(0x4E, 0xC9, 0xB0));
            TxtStateDetail.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xCC, 0x88, 0x88)
                : Color.FromRgb(0x88, 0xCC, 0xAA));

            TxtStateIcon.Text   = icon;
            TxtStateLabel.Text  = label;
            TxtStateDetail.Text = detail;
            StatusBorder.Visibility = Visibility.Visible;
        }

        private void TxtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TxtPlaceholder.Visibility = string.IsNullOrEmpty(TxtLicenseKey.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Any edit clears both the previous error text and the banner, because HideError
            // collapses both.
            HideError();
        }

        private void TxtLicenseKey_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter takes the same path as the button, and the event args are passed as null
            // because the handler never reads them.
            if (e.Key == Key.Return)
                BtnActivate_Click(BtnActivate, null!);
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is trimmed before the key is used, and blank input is
            // rejected here without calling the service.
            string key = TxtLicenseKey.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowError(Properties.Resources.License_EnterKey);
                TxtLicenseKey.Focus();
                return;
            }

            // Disabling the key box also stops a second Enter press from starting a parallel
            // activation while this one runs.
            SetBusy(true);
            HideError();

            // The service call runs on the thread pool so the window stays responsive. A null
            // result means success, and any other string is the message shown to the user. Await
            // resumes on the UI thread, so the controls can be updated afterwards.
            string? error = await Task.Run(() => LicenseService.ActivateWithKey(key));

            SetBusy(false);

            if (error == null)
            {
                ShowBanner("✔  " + Properties.Resources.License_ActivationSuccess, true);
                // Keeps the success banner visible briefly before setting DialogResult, which
                // closes the window and makes ShowDialog return true to App.
                await Task.Delay(800);
                ActivationSucceeded = true;
                DialogResult = true;
            }
            else
            {
                ShowError(error);
                // Selecting the whole key lets the user type over it straight away.
                TxtLicenseKey.SelectAll();
                TxtLicenseKey.Focus();
            }
        }

        private async void BtnTrial_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            HideError();

            string? error = await Task.Run(() => LicenseService.StartTrial());

            SetBusy(false);

            if (error == null)
            {
                ShowBanner("✔  " + Properties.Resources.License_TrialSuccess, true);
                await Task.Delay(800);
                ActivationSucceeded = true;
                DialogResult = true;
            }
            else
            {
                // On failure the same message appears in both the banner and the error text.
                ShowBanner("⚠  " + error, false);
                ShowError(error);
            }
        }

        private void LnkPurchase_Click(object sender, MouseButtonEventArgs e)
        {
            // A failure to start the shell is swallowed and leaves the window unchanged.
            try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
            catch { /* ignore */ }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult closes the window, and App then shuts down because it needs
            // both a true result and ActivationSucceeded.
            ActivationSucceeded = false;
            DialogResult        = false;
        }

        private void SetBusy(bool busy)
        {
            BtnActivate.IsEnabled     = !busy && _canInteract;
            BtnTrial.IsEnabled        = !busy && _canInteract;
            TxtLicenseKey.IsEnabled   = !busy;
            PrgActivating.Visibility  = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowBanner(string message, bool isSuccess)
        {
            TxtBanner.Text = message;
            BannerBorder.Background = new SolidColorBrush(isSuccess
                ? Color.FromRgb(0x1A, 0x3A, 0x1A)
                : Color.FromRgb(0x3A, 0x1A, 0x1A));
            TxtBanner.Foreground = new SolidColorBrush(isSuccess
                ? Color.FromRgb(0x4E, 0xC9, 0xB0)
                : Color.FromRgb(0xF4, 0x47, 0x47));
            BannerBorder.Visibility = Visibility.Visible;
        }

        private void ShowError(string message)
        {
            TxtError.Text       = message;
            TxtError.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Also collapses the banner, so a new attempt starts without the previous outcome
            // message.
            TxtError.Visibility     = Visibility.Collapsed;
            BannerBorder.Visibility = Visibility.Collapsed;
        }
    }
}
