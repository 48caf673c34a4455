using System;
using System.IO;
using System.Windows;
using CombinedPrintScheduler.Licensing;
using CombinedPrintScheduler.Localization;

namespace CombinedPrintScheduler
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Base startup runs before the error handler, language setup and licensing.
            base.OnStartup(e);

            // Safety net: any exception thrown on the UI thread is logged and reported
            // instead of crashing the application.
            DispatcherUnhandledException += (_, ex) =>
            {
                LogAppError("DispatcherUnhandledException", ex.Exception);
                MessageBox.Show(
                    CombinedPrintScheduler.Properties.Resources.Error_Unexpected + "\n" + ex.Exception.Message + "\n\n" +
                    CombinedPrintScheduler.Properties.Resources.Error_SavedToLog,
                    "DalvoFen — " + CombinedPrintScheduler.Properties.Resources.Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the process alive after the message box.
                ex.Handled = true;
            };

            // Apply language before any window is shown
            LanguageManager.Apply(LanguageManager.GetSaved());

            // Initialize Cryptlex LexActivator
            string? initError = LicenseService.Initialize();

            LicenseService.LicenseStatus status;
            // If initialization fails, the status query is skipped and an Error status is built,
            // which makes ActivationWindow disable its actions.
            if (initError != null)
            {
                status = new LicenseService.LicenseStatus
                {
                    State   = LicenseService.LicenseState.Error,
                    Message = initError,
                };
            }
            else
            {
                status = LicenseService.GetOrActivateStatus();
            }

            if (status.CanRun)
            {
                // Already activated — open main window directly.
                ShowMainWindow();
                return;
            }

            // Not in a usable activation state (no license stored, trial expired, or a
            // system error) — let the user enter their license key or start the free
            // trial first.
            var actWin = new ActivationWindow(status);
            // Closing the dialog with the title-bar button yields false or null, so only an
            // explicit success opens the main window.
            bool result = actWin.ShowDialog() == true && actWin.ActivationSucceeded;

            if (result)
                ShowMainWindow();
            else
                Shutdown(0);
        }

        private void ShowMainWindow()
        {
            try
            {
                var win = new MainWindow();
                win.Show();
            }
            catch (Exception ex)
            {
                LogAppError("ShowMainWindow", ex);
                // Fallback message box in case the window itself fails to open
                MessageBox.Show(
                    CombinedPrintScheduler.Properties.Resources.Error_OpenApp + "\n" + ex.Message + "\n\n" +
                    CombinedPrintScheduler.Properties.Resources.Error_SavedToLog,
                    "DalvoFen — " + CombinedPrintScheduler.Properties.Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 separates a failure to open the app from a normal exit, which uses
                // 0.
                Shutdown(1);
            }
        }

        /// <summary>
        /// Called from the exception handler, so this must never throw. Logging failures are
        /// therefore swallowed.
        /// </summary>
        private static void LogAppError(string source, Exception ex)
        {
            // Log to a text file next to the assembly
            try
            {
                // The log is appended next to the executable, with one timestamped block per
                // error.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_error.log");
                File.AppendAllText(logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]\n{ex}\n\n");
            }
            catch { /* ignore logging failures */ }
        }
    }
}
