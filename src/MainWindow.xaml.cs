/*
 * Runs batch exports for two queues, DWG drawings and RVT models, each with its own executable,
 * output folder, file-name token pattern and optional fixed date value, and drives both from one
 * shared export, schedule and stop footer. Edits to a queue, folder or version flow into
 * UpdateCombinedActions, which enables the run buttons only when a queue is non-empty and valid,
 * nothing is running and no countdown is active. Immediate and scheduled runs both end in
 * RunCombinedExportsAsyncInternal, which exports the DWG queue and then the RVT queue, file by
 * file, reporting into the log, progress bars and status line. Scheduling snapshots executable,
 * folder and pattern settings, then a one-second timer counts down to each run and rearms for
 * recurring schedules. Closing while busy or scheduled hides the window to a tray icon, and
 * license status decides which tabs are shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CombinedPrintScheduler.Licensing;
using CombinedPrintScheduler.Localization;
using Microsoft.Win32;
using CombinedPrintScheduler.Properties;

namespace CombinedPrintScheduler
{
    public partial class MainWindow : Window
    {
        // Hides FrameworkElement.Resources so that Resources.X below reads the localized strings.
        private new class Resources : Properties.Resources { }

        // ── AUTOCAD SHARED STATE ──────────────────────────────────────────────
        private readonly List<DwgFileEntry> _dwgFiles = new List<DwgFileEntry>();
        /// <summary>
        /// Each detected installation as display text, executable path and folder. Item i of
        /// CbAcadVersion corresponds to entry i here, which is why every lookup range-checks
        /// SelectedIndex against this list's Count.
        /// </summary>
        private List<(string display, string path, string folder)> _acadInstallations;
        /// <summary>
        /// Ordered pieces of the DWG file-name pattern, literal separators included. GetAcadPattern
        /// joins them, so these defaults give "{LayoutName}_{DrawingName}_{Date}". The pattern
        /// dialog refills this list in place rather than replacing it.
        /// </summary>
        private readonly List<string> _acadPatternTokens = new List<string>
        {
            "{LayoutName}", "_", "{DrawingName}", "_", "{Date}"
        };
        /// <summary>
        /// Fixed date text from the pattern dialog. Empty or whitespace means GetAcadDate
        /// substitutes today's date, formatted yyyyMMdd at the moment it is called.
        /// </summary>
        private string _acadDateValue = "";

        // ── REVIT SHARED STATE ────────────────────────────────────────────────
        private readonly List<RvtFileEntry> _rvtFiles = new List<RvtFileEntry>();
        /// <summary>
        /// Token list for RVT sheet file names, joined by GetRvtPattern exactly as the DWG list is.
        /// </summary>
        private readonly List<string> _rvtPatternTokens = new List<string>
        {
            "{SheetNumber}", "_", "{SheetName}", "_", "{Date}"
        };
        /// <summary>
        /// Fixed date text for RVT names; empty means today's date at the moment GetRvtDate is
        /// called.
        /// </summary>
        private string _rvtDateValue = "";

        // ── COMBINED COUNTDOWN / SCHEDULE STATE ───────────────────────────────
        private readonly DispatcherTimer _combinedCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Token source of the current run, which Stop cancels. A new one is created for each run,
        /// and for scheduled runs it is linked to the schedule token.
        /// </summary>
        private CancellationTokenSource _combinedCts;
        /// <summary>
        /// Token source of the active schedule. Cancelling it stops the countdown on the next tick
        /// and, through the linked run token, any scheduled run in progress.
        /// </summary>
        private CancellationTokenSource _combinedScheduleCts;
        /// <summary>
        /// Moment the countdown targets; recomputed from the schedule after each recurring run.
        /// </summary>
        private DateTime _combinedScheduledTime;
        /// <summary>
        /// Schedule chosen in the dialog; also supplies the description shown in the log, the
        /// recurrence line and the tray balloon.
        /// </summary>
        private ScheduleInfo _combinedScheduleInfo;
        /// <summary>
        /// True between SetCombinedBusy(true) and SetCombinedBusy(false). It keeps the run buttons
        /// disabled and makes closing hide the window instead.
        /// </summary>
        private bool _combinedBusy;

        // Captured schedule params
        private string _sAcadExe, _sAcadOutFolder, _sAcadPattern;
        /// <summary>
        /// Snapshot taken when a schedule is set, so later edits to versions, folders or patterns
        /// do not change scheduled runs. A null executable means that queue was empty at scheduling
        /// time, and scheduled runs skip it.
        /// </summary>
        private string _sRvtExe, _sRvtYear, _sRvtOutFolder, _sRvtPattern;

        // ── TRAY ──────────────────────────────────────────────────────────────
        private System.Windows.Forms.NotifyIcon _trayIcon;
        /// <summary>
        /// Set only by ForceExit, so that OnClosing stops redirecting the close to the tray.
        /// </summary>
        private bool _exitFromTray;

        /// <summary>
        /// Text shown in an empty output-folder box. IsPlaceholder treats it like no folder, so it
        /// is never used as a real path.
        /// </summary>
        private readonly string _placeholderText;

        /// <summary>
        /// Order matters here: the placeholder must be assigned before LoadLocalizedStrings writes
        /// it into the folder boxes, because their TextChanged handlers compare against it. Version
        /// detection, previews, the timer hook and the tray icon follow.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Apply RTL to the visual tree when using a RTL language
            FlowDirection = Localization.LanguageManager.GetFlowDirection();

            _placeholderText = Properties.Resources.Placeholder_OutputFolder;
            LoadLocalizedStrings();
            try
            {
                var iconUri = new Uri("pack://application:,,,/app.ico", UriKind.Absolute);
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                    System.Windows.Application.GetResourceStream(iconUri).Stream);
            }
            catch { /* icon is cosmetic — ignore if the resource is unavailable */ }

            // Clamp height to available screen area so the window never opens taller than the screen
            var workArea = System.Windows.SystemParameters.WorkArea;
            // Keeps a 40-pixel margin: with a work area 1040 pixels high, any window height above
            // 1000 becomes 1000.
            if (Height > workArea.Height - 40)
                Height = workArea.Height - 40;

            // Filling each version list selects item 0, so executable paths are in place before
            // the first preview and button update.
            AcadPopulateVersions();
            AcadUpdatePreview();

            RvtPopulateVersions();
            RvtUpdatePreview();

            // This one handler drives both the visible countdown and the start of each scheduled
            // export.
            _combinedCountdownTimer.Tick += CombinedCountdownTick;
            InitTrayIcon();

            Log("[AutoCAD] " + Resources.Log_AutoCAD_Ready);
            Log("[AutoCAD] " + Resources.Log_AutoCAD_Requirement, Colors.Orange);
            Log("[Revit] "   + Resources.Log_Revit_Ready);
            Log("[Revit] "   + Resources.Log_Revit_Requirement, Colors.Orange);

            // Ensure license banner re-evaluates after window is fully rendered
            this.Loaded += (_, __) => UpdateLicenseBanner();
        }

        // ════════════════════════════════════════════════════════════════════
        // Localization
        // ════════════════════════════════════════════════════════════════════
        private void LoadLocalizedStrings()
        {
            // Labels are read from the localized resources once, during construction. That is why
            // switching language asks for a restart rather than relabelling the open window.
            Title = Resources.MainWindow_Title;
            TxtTitleBarSubtitle.Text = Resources.MainWindow_Subtitle;
            BtnManageLicense.Content = "🔑  " + Resources.Button_ManageLicense;
            // Rebuilt here so the check mark follows the saved language.
            BuildLanguageMenu();

            // AutoCAD tab
            TxtAcadBandHeader.Text = Resources.Tab_AutoCAD_Header;
            LblAcadDwgFiles.Content = Resources.Label_DwgFiles;
            BtnAcadAdd.Content = "➕  " + Resources.Button_AddFiles;
            BtnAcadRemove.Content = "➖  " + Resources.Button_RemoveSelected;
            BtnAcadClear.Content = "🗑  " + Resources.Button_ClearAll;
            LblAcadVersion.Content = Resources.Label_AcadVersion;
            TxtAcadPath.Text = Resources.Placeholder_AcadPath;
            LblAcadOutputFolder.Content = Resources.Label_OutputFolder;
            // Setting the placeholder raises TextChanged, which refreshes the preview with the
            // fallback folder and re-evaluates the run buttons.
            TxtAcadOutputFolder.Text = _placeholderText;
            // The muted colour marks the placeholder. BtnAcadBrowseOutput_Click switches to the
            // normal colour once a real folder is picked.
            TxtAcadOutputFolder.Foreground = (Brush)FindResource("TextMuted");
            BtnAcadBrowse.Content = "📁  " + Resources.Button_BrowseFolder;
            LblAcadFilePattern.Content = Resources.Label_FilePattern;
            BtnAcadEditPat.Content = "✏  " + Resources.Button_EditPattern;
            LblAcadPreview.Content = Resources.Label_Preview;

            // Revit tab
            TxtRvtBandHeader.Text = Resources.Tab_Revit_Header;
            LblRvtFiles.Content = Resources.Label_RvtFiles;
            BtnRvtAdd.Content = "➕  " + Resources.Button_AddFiles;
            BtnRvtRemove.Content = "➖  " + Resources.Button_RemoveSelected;
            BtnRvtClear.Content = "🗑  " + Resources.Button_ClearAll;
            LblRvtVersion.Content = Resources.Label_RevitVersion;
            TxtRevitPath.Text = Resources.Placeholder_RevitPath;
            LblRvtOutputFolder.Content = Resources.Label_OutputFolder;
            TxtRvtOutputFolder.Text = _placeholderText;
            TxtRvtOutputFolder.Foreground = (Brush)FindResource("TextMuted");
            BtnRvtBrowse.Content = "📁  " + Resources.Button_BrowseFolder;
            LblRvtFilePattern.Content = Resources.Label_FilePattern;
            BtnRvtEditPat.Content = "✏  " + Resources.Button_EditPattern;
            LblRvtPreview.Content = Resources.Label_Preview;

            // Combined footer
            BtnExportAll.Content = "▶  " + Resources.Button_ExportNow;
            BtnScheduleAll.Content = "⏱  " + Resources.Button_Schedule;
            BtnCancelScheduleAll.Content = Resources.Button_CancelSchedule;
            BtnCancelAll.Content = "⏹  " + Resources.Button_Stop;

            // Log & status
            TxtLogHeader.Text = "📋  " + Resources.Label_ActivityLog;
            BtnClearLog.Content = Resources.Button_Clear;
            TxtStatus.Text = Resources.Status_Ready;
            TxtVersionBar.Text = "BimPlot v3.0.0";
            // Both count lines start with the empty-queue text; the refresh methods replace it as
            // files are added.
            TxtAcadFilesCount.Text = Resources.Files_NoneSelected;
            TxtRvtFilesCount.Text = Resources.Files_NoneSelected;
        }

        // ════════════════════════════════════════════════════════════════════
        // Language switcher
        // ════════════════════════════════════════════════════════════════════
        private void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Anchors the context menu below the button and opens it, so a left click shows it as
            // a drop-down.
            BtnLanguage.ContextMenu.PlacementTarget = BtnLanguage;
            BtnLanguage.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            BtnLanguage.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Creates one checkable item per supported language, with the language code in Tag for the
        /// click handler. The saved code is matched ignoring case to set the check.
        /// </summary>
        private void BuildLanguageMenu()
        {
            LanguageMenu.Items.Clear();
            var active = Localization.LanguageManager.GetSaved();
            foreach (var (code, display) in Localization.LanguageManager.Supported)
            {
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = display,
                    Tag = code,
                    IsChecked = string.Equals(code, active, StringComparison.OrdinalIgnoreCase),
                    FontSize = 13
                };
                item.Click += LanguageMenuItem_Click;
                LanguageMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Saves the choice before asking to restart, so answering No still applies it on the next
        /// launch. Choosing the code already saved does nothing.
        /// </summary>
        private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var code = (string)((System.Windows.Controls.MenuItem)sender).Tag;
            var current = Localization.LanguageManager.GetSaved();
            if (code == current) return;

            Localization.LanguageManager.Save(code);

            var restart = MessageBox.Show(
                Resources.Language_RestartPrompt,
                Resources.Language_RestartTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (restart == MessageBoxResult.Yes)
            {
                // Starts a new instance of the same executable and then shuts this one down, since
                // labels are only set during construction.
                Process.Start(Environment.ProcessPath);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Treats null, empty and the placeholder text as "no folder chosen". Callers trim first,
        /// so a box holding only spaces also counts as empty.
        /// </summary>
        private bool IsPlaceholder(string text)
        {
            return string.IsNullOrEmpty(text) || text == _placeholderText;
        }

        // ════════════════════════════════════════════════════════════════════
        // License management
        // ════════════════════════════════════════════════════════════════════
        private void BtnManageLicense_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog; the banner and tabs are re-evaluated only when it reports a change.
            var dlg = new LicenseManageWindow { Owner = this };
            dlg.ShowDialog();
            if (dlg.LicenseChanged)
                UpdateLicenseBanner();
        }

        /// <summary>
        /// Maps license status onto tab visibility and the banner. A trial shows both tabs and an
        /// amber countdown banner. An active license shows the tabs its flags enable, with a blue
        /// banner only when a tab is hidden. Exceptions from the status lookup are swallowed,
        /// leaving tabs and banner unchanged.
        /// </summary>
        private void UpdateLicenseBanner()
        {
            try
            {
                var s = LicenseService.GetOrActivateStatus();
                bool isTrial = s.State == LicenseService.LicenseState.Trial;

                // A trial enables both tabs regardless of the per-product flags.
                bool showAcad = isTrial || s.IsAutoCADEnabled;
                bool showRvt = isTrial || s.IsRevitEnabled;

                TabAcad.Visibility = showAcad ? Visibility.Visible : Visibility.Collapsed;
                TabRvt.Visibility = showRvt ? Visibility.Visible : Visibility.Collapsed;

                // Selects the first visible tab so a collapsed tab is not left selected; with both
                // collapsed the selection is left as it was.
                if (showAcad)
                    TabAcad.IsSelected = true;
                else if (showRvt)
                    TabRvt.IsSelected = true;

                if (s.State == LicenseService.LicenseState.Trial)
                {
                    LicenseBanner.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(40, 28, 0));
                    TxtLicenseBannerIcon.Text = "⏱";
                    TxtLicenseBannerIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(240, 160, 0));
                    TxtLicenseBannerText.Text = string.Format(Resources.License_Trial_Banner, s.DaysRemaining);
                    TxtLicenseBannerText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(240, 160, 0));
                    // The expiry line stays blank when the status carries no expiry date.
                    TxtLicenseBannerExpiry.Text = s.ExpiryDate.HasValue
                        ? string.Format(Resources.License_Expiry_Label, s.ExpiryDate)
                        : string.Empty;
                    TxtLicenseBannerExpiry.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(187, 128, 0));
                    LicenseBanner.Visibility = Visibility.Visible;
                }
                else if (s.State == LicenseService.LicenseState.Active)
                {
                    // Full access needs no banner.
                    if (showAcad && showRvt)
                    {
                        LicenseBanner.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        string tabs;
                        // With neither flag set, both tabs are collapsed above and the banner uses
                        // the no-access wording.
                        if (showAcad && !showRvt) tabs = Resources.License_Banner_AutoCADOnly;
                        else if (showRvt && !showAcad) tabs = Resources.License_Banner_RevitOnly;
                        else tabs = Resources.License_Banner_NoAccess;

                        LicenseBanner.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(10, 26, 46));
                        TxtLicenseBannerIcon.Text = "ℹ";
                        TxtLicenseBannerIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(74, 144, 217));
                        TxtLicenseBannerText.Text = string.Format(Resources.License_Banner_Active, tabs);
                        TxtLicenseBannerText.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(144, 196, 240));
                        TxtLicenseBannerExpiry.Text = string.Empty;
                        LicenseBanner.Visibility = Visibility.Visible;
                    }
                }
            }
            catch { /* licensing optional at startup */ }
        }

        // ════════════════════════════════════════════════════════════════════
        // AUTOCAD IMPLEMENTATION
        // ════════════════════════════════════════════════════════════════════

        private void AcadPopulateVersions()
        {
            // Items are added in the same order as _acadInstallations, so combo index and list
            // index line up.
            _acadInstallations = AutoCADPathDetector.GetAllInstalled();

            if (_acadInstallations.Count > 0)
            {
                foreach (var (display, _, _) in _acadInstallations)
                    CbAcadVersion.Items.Add(display);

                CbAcadVersion.SelectedIndex = 0;
                TxtAcadPath.Text = _acadInstallations[0].path;
                Log("[AutoCAD] ✓ " + string.Format(Resources.Log_VersionsFound, _acadInstallations.Count),
                    Colors.LightGreen);
            }
            else
            {
                // With nothing detected, one informational item is selected while
                // _acadInstallations stays empty. The index checks in ValidateAcadConfig and
                // GetAcadExe reject it, so the DWG queue cannot run.
                CbAcadVersion.Items.Add(Resources.AutoCAD_NotFound);
                CbAcadVersion.SelectedIndex = 0;
                Log("[AutoCAD] ⚠ " + Resources.Log_NoVersions, Colors.Orange);
            }
        }

        private void CbAcadVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var idx = CbAcadVersion.SelectedIndex;
            // Range-checks against the detected list, so the not-found item and transient -1
            // selections leave the path box unchanged.
            if (idx < 0 || _acadInstallations == null || idx >= _acadInstallations.Count) return;
            TxtAcadPath.Text = _acadInstallations[idx].path;
            UpdateCombinedActions();
        }

        private void BtnAcadAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Resources.Dialog_SelectAutoCADFiles,
                Filter = Resources.Dialog_Filter_DWG,
                Multiselect = true,
            };
            if (dlg.ShowDialog() != true) return;

            // Counts only new paths. Duplicates are matched on full path ignoring case, so picking
            // three files of which one is already queued adds two.
            int added = 0;
            foreach (var path in dlg.FileNames)
            {
                if (!_dwgFiles.Any(f => f.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    _dwgFiles.Add(new DwgFileEntry(path));
                    added++;
                }
            }

            // Refreshes even when nothing was added; the log line appears only for a positive
            // count.
            AcadRefreshFilesList();
            if (added > 0)
                Log("[AutoCAD] ✓ " + string.Format(Resources.Log_FilesAdded, added, _dwgFiles.Count));
        }

        private void BtnAcadRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // The list box is bound directly to _dwgFiles, so its selected index is also the index
            // into that list.
            if (LstDwgFiles.SelectedIndex < 0) return;
            var removed = _dwgFiles[LstDwgFiles.SelectedIndex];
            _dwgFiles.RemoveAt(LstDwgFiles.SelectedIndex);
            AcadRefreshFilesList();
            Log("[AutoCAD] " + string.Format(Resources.Log_FileRemoved, removed.Name));
        }

        private void BtnAcadClearFiles_Click(object sender, RoutedEventArgs e)
        {
            _dwgFiles.Clear();
            AcadRefreshFilesList();
            Log("[AutoCAD] " + Resources.Log_FilesCleared);
        }

        private void AcadRefreshFilesList()
        {
            // List<T> raises no change notifications, so the source is detached and reattached to
            // make the list box re-read it.
            LstDwgFiles.ItemsSource = null;
            LstDwgFiles.ItemsSource = _dwgFiles;
            TxtAcadFilesCount.Text = _dwgFiles.Count == 0
                ? Resources.Files_NoneSelected
                : string.Format(Resources.Files_CountSelected, _dwgFiles.Count);

            // Queue size feeds the run-button state, and add, remove and clear all pass through
            // here.
            UpdateCombinedActions();
        }

        private void BtnAcadBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var current = TxtAcadOutputFolder.Text?.Trim();
            // Starts the picker in the current folder only if the text names an existing
            // directory; the placeholder or an invalid path yields null.
            var startPath = Directory.Exists(current) ? current : null;

            var folder = FolderPicker.Show(this, Resources.Dialog_SelectOutputFolder, startPath,
                Resources.Dialog_SelectFolder_OK);
            // A null result means the picker was cancelled, and nothing changes.
            if (folder == null) return;

            TxtAcadOutputFolder.Text = folder;
            // Switches from the muted placeholder colour to the normal text colour.
            TxtAcadOutputFolder.Foreground = Brushes.WhiteSmoke;
            UpdateCombinedActions();
            AcadUpdatePreview();
            Log("[AutoCAD] " + string.Format(Resources.Log_OutputFolder, folder));
        }

        private void TxtAcadOutputFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a path by hand refreshes the preview and buttons on each change. Validation
            // only rejects the placeholder, so the folder need not exist yet.
            AcadUpdatePreview();
            UpdateCombinedActions();
        }

        private void BtnAcadEditPattern_Click(object sender, RoutedEventArgs e)
        {
            // Preview-only fallback: the dialog gets a sample folder when none is set, so its
            // example path is never built from the placeholder text.
            var folder = TxtAcadOutputFolder?.Text?.Trim() ?? "C:\\Output";
            if (IsPlaceholder(folder)) folder = "C:\\Output";
            var dlg = new PatternDialog(_acadPatternTokens, _acadDateValue, folder)
            {
                Owner = this
            };
            // On OK the token list is refilled in place, and a null date result becomes "", which
            // later means today's date.
            if (dlg.ShowDialog() == true)
            {
                _acadPatternTokens.Clear();
                _acadPatternTokens.AddRange(dlg.ResultTokens);
                _acadDateValue = dlg.ResultDateValue ?? "";
                AcadUpdatePreview();
            }
        }

        private void AcadUpdatePreview()
        {
            // The null-conditional reads and checks below let this run even when called before the
            // named controls are assigned.
            var folder = TxtAcadOutputFolder?.Text?.Trim() ?? "C:\\Output";
            if (IsPlaceholder(folder)) folder = "C:\\Output";
            var pattern = GetAcadPattern();
            var date = GetAcadDate();
            if (TxtAcadPatternDisplay != null)
                TxtAcadPatternDisplay.Text = pattern;
            // Uses fixed sample layout and drawing names, so the preview shows the pattern's shape
            // rather than any queued file.
            if (TxtAcadPreview != null)
                TxtAcadPreview.Text = AutoCADExporter.BuildOutputPath(
                    folder, pattern, "Layout1", "Drawing1", date);
        }

        // ════════════════════════════════════════════════════════════════════
        // REVIT IMPLEMENTATION
        // ════════════════════════════════════════════════════════════════════
        private void RvtPopulateVersions()
        {
            // Unlike the DWG list, this combo holds the version strings themselves, and the
            // executable is looked up from that string whenever it is needed.
            var installed = RevitPathDetector.GetAllInstalled();
            if (installed.Count > 0)
            {
                foreach (var (version, _) in installed)
                    CbRevitVersion.Items.Add(version);
                CbRevitVersion.SelectedIndex = 0;
                Log("[Revit] ✓ " + string.Format(Resources.Log_VersionsFound, installed.Count),
                    Colors.LightGreen);
            }
            else
            {
                // With nothing detected, the supported versions are still listed so one can be
                // chosen. The path lookup then returns null and the path box shows a warning in
                // the error colour.
                foreach (var v in RevitPathDetector.SupportedVersions)
                    CbRevitVersion.Items.Add(v);
                CbRevitVersion.SelectedIndex = 0;
                Log("[Revit] ⚠ " + Resources.Log_NoVersionsManual, Colors.Orange);
            }
        }

        private void CbRevitVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var version = CbRevitVersion.SelectedItem as string;
            // A null selected item leaves the path box alone.
            if (version == null) return;
            var exePath = RevitPathDetector.GetRevitExePath(version);
            // A null lookup result becomes a warning naming the selected version.
            TxtRevitPath.Text = exePath ?? "⚠ " + string.Format(Resources.RevitExe_NotFound, version);
            TxtRevitPath.Foreground = exePath != null ? (Brush)this.FindResource("TextMuted") : (Brush)this.FindResource("Error");
            UpdateCombinedActions();
        }

        private void BtnRvtAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Resources.Dialog_SelectRevitFiles,
                Filter = Resources.Dialog_Filter_RVT,
                Multiselect = true,
            };
            if (dlg.ShowDialog() != true) return;

            int added = 0;
            foreach (var path in dlg.FileNames)
            {
                // Same duplicate rule as the DWG queue: full path, case ignored.
                if (!_rvtFiles.Any(f => f.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    _rvtFiles.Add(new RvtFileEntry(path));
                    added++;
                }
            }

            RvtRefreshFilesList();
            if (added > 0)
                Log("[Revit] ✓ " + string.Format(Resources.Log_FilesAdded, added, _rvtFiles.Count));
        }

        private void BtnRvtRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // This is an index into _rvtFiles, since the list box is bound to that list.
            if (LstRvtFiles.SelectedIndex < 0) return;
            var removed = _rvtFiles[LstRvtFiles.SelectedIndex];
            _rvtFiles.RemoveAt(LstRvtFiles.SelectedIndex);
            RvtRefreshFilesList();
            Log("[Revit] " + string.Format(Resources.Log_FileRemoved, removed.Name));
        }

        private void BtnRvtClearFiles_Click(object sender, RoutedEventArgs e)
        {
            _rvtFiles.Clear();
            RvtRefreshFilesList();
            Log("[Revit] " + Resources.Log_FilesCleared);
        }

        private void RvtRefreshFilesList()
        {
            // Same detach-and-reattach refresh as the DWG list.
            LstRvtFiles.ItemsSource = null;
            LstRvtFiles.ItemsSource = _rvtFiles;
            TxtRvtFilesCount.Text = _rvtFiles.Count == 0
                ? Resources.Files_NoneSelected
                : string.Format(Resources.Files_CountSelected, _rvtFiles.Count);

            UpdateCombinedActions();
        }

        private void BtnRvtBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var current = TxtRvtOutputFolder.Text?.Trim();
            // Same start-folder rule as the DWG picker.
            var startPath = Directory.Exists(current) ? current : null;

            var folder = FolderPicker.Show(this, Resources.Dialog_SelectOutputFolder, startPath,
                Resources.Dialog_SelectFolder_OK);
            if (folder == null) return;

            TxtRvtOutputFolder.Text = folder;
            TxtRvtOutputFolder.Foreground = Brushes.WhiteSmoke;
            UpdateCombinedActions();
            RvtUpdatePreview();
            Log("[Revit] " + string.Format(Resources.Log_OutputFolder, folder));
        }

        private void TxtRvtOutputFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            RvtUpdatePreview();
            UpdateCombinedActions();
        }

        private void BtnRvtEditPattern_Click(object sender, RoutedEventArgs e)
        {
            // Sample folder for the dialog preview only, as on the DWG side.
            var folder = TxtRvtOutputFolder?.Text?.Trim() ?? "C:\\Output";
            if (IsPlaceholder(folder)) folder = "C:\\Output";
            // Unlike the DWG dialog, this passes the three tokens allowed for sheet names. It also
            // passes a preview builder that uses the sample sheet number and name, so the dialog
            // previews with the sheet exporter's own path rules.
            var dlg = new PatternDialog(
                _rvtPatternTokens, _rvtDateValue, folder,
                new[] { "{SheetNumber}", "{SheetName}", "{Date}" },
                (pattern, date) => RevitExporter.BuildOutputPath(
                    folder, pattern, "A101", Resources.RevitSample_SheetName, date))
            { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _rvtPatternTokens.Clear();
                _rvtPatternTokens.AddRange(dlg.ResultTokens);
                _rvtDateValue = dlg.ResultDateValue ?? "";
                RvtUpdatePreview();
            }
        }

        private void RvtUpdatePreview()
        {
            // Mirrors AcadUpdatePreview, with a fixed sample sheet number and the localized sample
            // sheet name.
            var folder = TxtRvtOutputFolder?.Text?.Trim() ?? "C:\\Output";
            if (IsPlaceholder(folder)) folder = "C:\\Output";
            var pattern = GetRvtPattern();
            var date = GetRvtDate();
            if (TxtRvtPatternDisplay != null)
                TxtRvtPatternDisplay.Text = pattern;
            if (TxtRvtPreview != null)
                TxtRvtPreview.Text = RevitExporter.BuildOutputPath(
                    folder, pattern, "A101", Resources.RevitSample_SheetName, date);
        }

        // ════════════════════════════════════════════════════════════════════
        // COMBINED EXPORT ACTIONS
        // ════════════════════════════════════════════════════════════════════

        private async void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            // A queue takes part only if it has files, and an empty queue is skipped without
            // validating its settings.
            bool hasAcad = _dwgFiles.Count > 0;
            bool hasRvt = _rvtFiles.Count > 0;

            if (!hasAcad && !hasRvt)
            {
                MessageBox.Show(Resources.Error_NoFilesSelected, Resources.Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each validation shows its own message box. The first failing queue stops the whole
            // run before anything is exported.
            if (hasAcad && !ValidateAcadConfig(true)) return;
            if (hasRvt && !ValidateRvtConfig(true)) return;

            // A fresh, unlinked token source lets Stop cancel this run without touching any
            // schedule.
            _combinedCts = new CancellationTokenSource();
            // Settings and dates are resolved now. With no fixed date value, both dates are
            // today's yyyyMMdd.
            await RunCombinedExportsAsyncInternal(
                hasAcad, hasRvt,
                GetAcadExe(), GetRvtExe(), GetRvtYear(),
                GetAcadOutFolder(), GetRvtOutFolder(),
                GetAcadPattern(), GetRvtPattern(),
                GetAcadDate(), GetRvtDate(),
                _combinedCts.Token);
        }

        private void BtnScheduleAll_Click(object sender, RoutedEventArgs e)
        {
            bool hasAcad = _dwgFiles.Count > 0;
            bool hasRvt = _rvtFiles.Count > 0;

            if (!hasAcad && !hasRvt)
            {
                MessageBox.Show(Resources.Error_NoFilesForSchedule,
                    Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Settings are validated once, at scheduling time; they are not re-checked before the
            // scheduled run.
            if (hasAcad && !ValidateAcadConfig(true)) return;
            if (hasRvt && !ValidateRvtConfig(true)) return;

            var dlg = new ScheduleDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Kept for the countdown, the recurrence text and the tray balloon.
            _combinedScheduleInfo = dlg.Result;

            // Capture configs
            _sAcadExe = hasAcad ? GetAcadExe() : null;
            _sAcadOutFolder = hasAcad ? GetAcadOutFolder() : null;
            _sAcadPattern = hasAcad ? GetAcadPattern() : null;

            _sRvtExe = hasRvt ? GetRvtExe() : null;
            _sRvtYear = hasRvt ? GetRvtYear() : null;
            _sRvtOutFolder = hasRvt ? GetRvtOutFolder() : null;
            _sRvtPattern = hasRvt ? GetRvtPattern() : null;

            // One token source for the life of the schedule; each scheduled run links its own
            // token to it.
            _combinedScheduleCts = new CancellationTokenSource();

            // Buttons are set directly here. Once the timer starts, UpdateCombinedActions also
            // keeps the run buttons disabled because a countdown is active.
            BtnScheduleAll.IsEnabled = false;
            BtnCancelScheduleAll.IsEnabled = true;
            BtnExportAll.IsEnabled = false;

            // The first target time comes from the schedule relative to now. The timer then ticks
            // every second until that time is reached.
            _combinedScheduledTime = _combinedScheduleInfo.GetNextRun(DateTime.Now);
            _combinedCountdownTimer.Start();
            Log("✓ " + string.Format(Resources.Log_ScheduleSet, _combinedScheduleInfo.Describe()), Colors.LightGreen);
            Log(string.Format(Resources.Log_FirstRun, _combinedScheduledTime), Colors.LightGreen);
            SetStatus(string.Format(Resources.Status_Schedule, _combinedScheduleInfo.Describe()));

            // One-off schedules show only the countdown; recurring ones also show their
            // description.
            if (_combinedScheduleInfo.Kind != RecurrenceKind.Once)
            {
                TxtRecurrence.Text = $"📅  {_combinedScheduleInfo.Describe()}";
                TxtRecurrence.Visibility = Visibility.Visible;
            }
        }

        private void BtnCancelScheduleAll_Click(object sender, RoutedEventArgs e)
        {
            // Through the linked run token, this also cancels a scheduled run in progress. It does
            // not cancel a run started with the export button, whose token is unlinked.
            _combinedScheduleCts?.Cancel();
            _combinedCountdownTimer.Stop();
            TxtCountdown.Text = "--:--:--";
            TxtRecurrence.Visibility = Visibility.Collapsed;
            BtnCancelScheduleAll.IsEnabled = false;
            // Runs after the timer has stopped, so the run buttons can re-enable.
            UpdateCombinedActions();
            SetStatus(Resources.Status_ScheduleCancelled);
            Log(Resources.Log_ScheduleCancelled, Colors.Orange);
        }

        private void BtnCancelAll_Click(object sender, RoutedEventArgs e)
        {
            // Cancels whichever run currently owns _combinedCts. The runners check the token
            // before each file and pass it on to the exporters.
            _combinedCts?.Cancel();
            Log(Resources.Log_CancelledByUser, Colors.Orange);
        }

        private void CombinedCountdownTick(object sender, EventArgs e)
        {
            // A cancelled schedule stops the timer on the next tick without triggering a run.
            if (_combinedScheduleCts?.IsCancellationRequested == true)
            {
                _combinedCountdownTimer.Stop();
                return;
            }

            var remaining = _combinedScheduledTime - DateTime.Now;
            if (remaining <= TimeSpan.Zero)
            {
                // The timer stops before the export starts, so later ticks cannot trigger a second
                // run while this one is awaited.
                _combinedCountdownTimer.Stop();
                TxtCountdown.Text = "00:00:00";
                TriggerCombinedScheduledExport();
                return;
            }

            // Hours are not wrapped at 24: with 26 h 5 min 3 s remaining, this shows 26:05:03.
            TxtCountdown.Text = $"{(int)remaining.TotalHours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
        }

        private async void TriggerCombinedScheduledExport()
        {
            // Catches a cancellation that landed between the final tick and this call.
            if (_combinedScheduleCts?.IsCancellationRequested == true) return;

            Log("⏰ " + Resources.Log_ScheduledExportStart, Colors.LightGreen);

            // A queue runs only if it had files when scheduled (captured executable not null) and
            // still has files now. The file lists are read live, so files added or removed after
            // scheduling are used.
            bool runAcad = _dwgFiles.Count > 0 && _sAcadExe != null;
            bool runRvt = _rvtFiles.Count > 0 && _sRvtExe != null;

            // The date is read fresh on each run. A recurring schedule with no fixed date value
            // therefore stamps each run with that day's yyyyMMdd, not the day it was scheduled.
            // The run's token is linked to the schedule's, so Stop cancels this run and cancelling
            // the schedule cancels it too.
            _combinedCts = CancellationTokenSource.CreateLinkedTokenSource(
                _combinedScheduleCts?.Token ?? CancellationToken.None);
            await RunCombinedExportsAsyncInternal(
                runAcad, runRvt,
                _sAcadExe, _sRvtExe, _sRvtYear,
                _sAcadOutFolder, _sRvtOutFolder,
                _sAcadPattern, _sRvtPattern,
                GetAcadDate(), GetRvtDate(),
                _combinedCts.Token);

            // A recurring schedule not cancelled during the run is rearmed from the time the run
            // finished.
            if (_combinedScheduleInfo?.Kind != RecurrenceKind.Once &&
                _combinedScheduleCts?.IsCancellationRequested != true)
            {
                _combinedScheduledTime = _combinedScheduleInfo.GetNextRun(DateTime.Now);
                Log("⏰ " + string.Format(Resources.Log_NextRun, _combinedScheduledTime), Colors.LightGreen);
                TxtRecurrence.Text =
                    $"📅  {_combinedScheduleInfo.Describe()} • {string.Format(Resources.Log_NextRun, _combinedScheduledTime).TrimStart()}";
                // Restarting the timer before UpdateCombinedActions keeps the run buttons disabled
                // between runs.
                _combinedCountdownTimer.Start();
                UpdateCombinedActions();
            }
            else
            {
                // A one-off schedule, or one cancelled during the run, ends here. The timer is
                // already stopped, so the run buttons may re-enable.
                BtnCancelScheduleAll.IsEnabled = false;
                TxtRecurrence.Visibility = Visibility.Collapsed;
                UpdateCombinedActions();
                Log("✓ " + Resources.Log_ScheduleDone, Colors.LightGreen);
                SetStatus("✓ " + Resources.Status_ScheduleDone);
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // CORE RUNNERS
        // ════════════════════════════════════════════════════════════════════

        private async Task RunCombinedExportsAsyncInternal(
            bool runAcad, bool runRvt,
            string acadExe, string rvtExe, string rvtYear,
            string acadOutFolder, string rvtOutFolder,
            string acadPattern, string rvtPattern,
            string acadDate, string rvtDate,
            CancellationToken ct)
        {
            // Marks the window busy before any await, so for the whole run the run buttons stay
            // disabled and closing hides to the tray.
            SetCombinedBusy(true);
            PrgAcadBar.Value = 0; PrgAcadBar.IsIndeterminate = false;
            PrgRvtBar.Value = 0; PrgRvtBar.IsIndeterminate = false;

            try
            {
                // Queues run strictly one after another, DWG first, and the RVT queue is skipped
                // once cancellation is requested.
                if (runAcad)
                    await RunAcadExportsCore(acadExe, acadOutFolder, acadPattern, acadDate, ct);

                if (!ct.IsCancellationRequested && runRvt)
                    await RunRvtExportsCore(rvtExe, rvtYear, rvtOutFolder, rvtPattern, rvtDate, ct);

                // The completion message appears whenever the run was not cancelled. Per-file
                // failures do not prevent it, because the runners log them and carry on.
                if (!ct.IsCancellationRequested)
                {
                    var doneMsg = "✓ " + Resources.Log_ExportAllDone;
                    SetStatus(doneMsg, Colors.LightGreen);
                    Log(doneMsg, Colors.LightGreen);
                }
            }
            catch (OperationCanceledException)
            {
                // Clears any bar left spinning by a file that was in progress when cancellation
                // was thrown.
                PrgAcadBar.IsIndeterminate = false;
                PrgRvtBar.IsIndeterminate = false;
                Log(Resources.Log_ExportCancelled, Colors.Orange);
                SetStatus(Resources.Status_Cancelled, Colors.Orange);
            }
            catch (Exception ex)
            {
                // Any other exception ends the whole run, including the remaining queue, and only
                // its message is logged.
                PrgAcadBar.IsIndeterminate = false;
                PrgRvtBar.IsIndeterminate = false;
                Log("✗ " + ex.Message, Colors.Tomato);
                SetStatus(Resources.Status_Error, Colors.Tomato);
            }
            finally
            {
                // Clears the busy state whatever the outcome, which re-evaluates the run buttons.
                SetCombinedBusy(false);
            }
        }

        private async Task RunAcadExportsCore(string acadExe, string outFolder,
            string pattern, string date, CancellationToken ct)
        {
            // Copies the queue, so adding or removing files while the export awaits cannot change
            // the iteration.
            var files = _dwgFiles.ToList();
            int total = files.Count;

            // Progress<T> created here on the UI thread invokes these callbacks back on it, so the
            // exporter may report from another thread.
            var logProg = new Progress<string>(msg => Log("[AutoCAD] " + msg));
            // Within a file the bar shows the exporter's own reported value; after each file it is
            // overwritten with the overall fraction.
            var pctProg = new Progress<double>(p => { PrgAcadBar.IsIndeterminate = false; PrgAcadBar.Value = p; });

            PrgAcadBar.Value = 0; PrgAcadBar.IsIndeterminate = true;

            for (int i = 0; i < total; i++)
            {
                // Cancellation is checked before each file, so a request made during a file takes
                // effect at the next file boundary unless the exporter stops sooner.
                ct.ThrowIfCancellationRequested();

                var dwgPath = files[i].FullPath;
                if (total > 1)
                {
                    Log("[AutoCAD] ── " + string.Format(Resources.Log_FileProgress, i + 1, total, files[i].Name) + " ──", Color.FromRgb(86, 156, 214));
                }

                // With several files, each gets its own subfolder named after the drawing: C:\Out
                // and Plan.dwg give C:\Out\Plan. A single file is written straight into the output
                // folder.
                var subFolder = total > 1
                    ? Path.Combine(outFolder, Path.GetFileNameWithoutExtension(dwgPath))
                    : outFolder;

                PrgAcadBar.IsIndeterminate = true;
                Log("[AutoCAD] " + string.Format(Resources.Log_StartingExport, files[i].Name) + $" → {subFolder}");
                var result = await AutoCADExporter.ExportAllAsync(
                    acadExe, dwgPath, subFolder, pattern, date,
                    logProg, pctProg, ct);

                PrgAcadBar.IsIndeterminate = false;
                // Overall progress after each file: after the second of three files, the bar is at
                // 66.7.
                PrgAcadBar.Value = (double)(i + 1) / total * 100.0;

                // A failed file is logged with its warnings, and the loop moves on to the next
                // file.
                if (result.Success)
                {
                    Log("[AutoCAD] ✓ " + string.Format(Resources.Log_ExportedFiles, result.ExportedFiles.Count), Colors.LightGreen);
                    foreach (var f in result.ExportedFiles) Log("[AutoCAD]   " + Path.GetFileName(f), Colors.LightGreen);
                    foreach (var w in result.Warnings) Log("[AutoCAD]   ⚠ " + w, Colors.Orange);
                }
                else
                {
                    Log("[AutoCAD] ✗ " + (result.Error ?? Resources.Log_UnknownError), Colors.Tomato);
                    foreach (var w in result.Warnings) Log("[AutoCAD]   ⚠ " + w, Colors.Orange);
                }
            }

            // The summary line tells one file from several; an empty snapshot logs nothing.
            if (total > 0)
                Log(total == 1
                    ? "[AutoCAD] ✓ " + Resources.Log_ExportDone
                    : "[AutoCAD] ✓ " + string.Format(Resources.Log_ExportDoneMultiple, total),
                    Colors.LightGreen);
        }

        private async Task RunRvtExportsCore(string rvtExe, string year,
            string outFolder, string pattern, string date, CancellationToken ct)
        {
            // Same per-file flow as the DWG runner, with the selected version string passed
            // through to the exporter.
            var files = _rvtFiles.ToList();
            int total = files.Count;

            var logProg = new Progress<string>(msg => Log("[Revit] " + msg));
            var pctProg = new Progress<double>(p => { PrgRvtBar.IsIndeterminate = false; PrgRvtBar.Value = p; });

            PrgRvtBar.Value = 0; PrgRvtBar.IsIndeterminate = true;

            for (int i = 0; i < total; i++)
            {
                ct.ThrowIfCancellationRequested();

                var rvtPath = files[i].FullPath;
                if (total > 1)
                {
                    Log("[Revit] ── " + string.Format(Resources.Log_FileProgress, i + 1, total, files[i].Name) + " ──", Color.FromRgb(86, 156, 214));
                }

                // Per-file subfolders follow the same rule as for drawings.
                var subFolder = total > 1
                    ? Path.Combine(outFolder, Path.GetFileNameWithoutExtension(rvtPath))
                    : outFolder;

                PrgRvtBar.IsIndeterminate = true;
                Log("[Revit] " + string.Format(Resources.Log_StartingExport, files[i].Name) + $" → {subFolder}");
                var result = await RevitExporter.ExportAllAsync(
                    rvtExe, rvtPath, year, subFolder, pattern, date,
                    logProg, pctProg, ct);

                PrgRvtBar.IsIndeterminate = false;
                PrgRvtBar.Value = (double)(i + 1) / total * 100.0;

                if (result.Success)
                {
                    Log("[Revit] ✓ " + string.Format(Resources.Log_ExportedFiles, result.ExportedFiles.Count), Colors.LightGreen);
                    foreach (var f in result.ExportedFiles) Log("[Revit]   " + Path.GetFileName(f), Colors.LightGreen);
                    foreach (var w in result.Warnings) Log("[Revit]   ⚠ " + w, Colors.Orange);
                }
                else
                {
                    Log("[Revit] ✗ " + (result.Error ?? Resources.Log_UnknownError), Colors.Tomato);
                    foreach (var w in result.Warnings) Log("[Revit]   ⚠ " + w, Colors.Orange);
                }
            }

            if (total > 0)
                Log(total == 1
                    ? "[Revit] ✓ " + Resources.Log_ExportDone
                    : "[Revit] ✓ " + string.Format(Resources.Log_ExportDoneMultiple, total),
                    Colors.LightGreen);
        }

        // ════════════════════════════════════════════════════════════════════
        // VALIDATION HELPERS
        // ════════════════════════════════════════════════════════════════════

        private bool ValidateAcadConfig(bool showError)
        {
            // Checks folder text first, then that a detected installation is selected, then that
            // its executable is still on disk. The first failure returns false and, when asked,
            // shows one message box. The folder itself is not checked for existence.
            var outFolder = TxtAcadOutputFolder?.Text?.Trim();
            if (IsPlaceholder(outFolder))
            {
                if (showError)
                    MessageBox.Show(Resources.Error_NoOutputFolder_Acad,
                        Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The not-found item leaves _acadInstallations empty, so it fails here.
            var idx = CbAcadVersion.SelectedIndex;
            if (_acadInstallations == null || idx < 0 || idx >= _acadInstallations.Count)
            {
                if (showError)
                    MessageBox.Show(Resources.Error_NoAutoCAD,
                        Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var exePath = _acadInstallations[idx].path;
            // The detected path is rechecked on disk on each validation.
            if (!File.Exists(exePath))
            {
                if (showError)
                    MessageBox.Show(string.Format(Resources.Error_NoAcadExe, exePath),
                        Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        private bool ValidateRvtConfig(bool showError)
        {
            // With showError false, UpdateCombinedActions uses this to set button state without
            // any dialog.
            var outFolder = TxtRvtOutputFolder?.Text?.Trim();
            if (IsPlaceholder(outFolder))
            {
                if (showError)
                    MessageBox.Show(Resources.Error_NoOutputFolder_Revit,
                        Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var version = CbRevitVersion.SelectedItem as string;
            // A missing selection is looked up as an empty string. A null path or a file no longer
            // on disk fails the check.
            var exePath = RevitPathDetector.GetRevitExePath(version ?? "");
            if (exePath == null || !File.Exists(exePath))
            {
                if (showError)
                    MessageBox.Show(string.Format(Resources.Error_NoRevitExe, version),
                        Resources.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        // ════════════════════════════════════════════════════════════════════
        // GETTERS
        // ════════════════════════════════════════════════════════════════════

        private string GetAcadExe()
        {
            // Returns null when no detected installation is selected. Runs validate first, so null
            // only reaches a queue that is skipped.
            var idx = CbAcadVersion.SelectedIndex;
            if (_acadInstallations == null || idx < 0 || idx >= _acadInstallations.Count) return null;
            return _acadInstallations[idx].path;
        }

        /// <summary>
        /// Resolves the executable from the selected version string at call time.
        /// </summary>
        private string GetRvtExe() =>
            RevitPathDetector.GetRevitExePath(CbRevitVersion.SelectedItem as string ?? "");

        /// <summary>
        /// The selected version text is also what the exporter receives as the version.
        /// </summary>
        private string GetRvtYear() => CbRevitVersion.SelectedItem as string ?? "";

        /// <summary>
        /// Trimmed raw box text; the placeholder is excluded by validation, not here.
        /// </summary>
        private string GetAcadOutFolder() => TxtAcadOutputFolder?.Text?.Trim();
        private string GetRvtOutFolder() => TxtRvtOutputFolder?.Text?.Trim();

        private string GetAcadPattern()
        {
            // An empty token list falls back to the default pattern. Otherwise tokens are joined
            // with nothing between them, so separators must be tokens themselves.
            if (_acadPatternTokens.Count == 0)
                return "{LayoutName}_{DrawingName}_{Date}";
            return string.Concat(_acadPatternTokens);
        }

        private string GetAcadDate()
        {
            // A fixed value wins; otherwise today's date is written as eight digits, year then
            // month then day.
            if (!string.IsNullOrWhiteSpace(_acadDateValue))
                return _acadDateValue;
            return DateTime.Today.ToString("yyyyMMdd");
        }

        private string GetRvtPattern()
        {
            // Same fallback and joining rule as the DWG pattern.
            if (_rvtPatternTokens.Count == 0)
                return "{SheetNumber}_{SheetName}_{Date}";
            return string.Concat(_rvtPatternTokens);
        }

        private string GetRvtDate()
        {
            // Same date rule as GetAcadDate.
            if (!string.IsNullOrWhiteSpace(_rvtDateValue))
                return _rvtDateValue;
            return DateTime.Today.ToString("yyyyMMdd");
        }


        // ════════════════════════════════════════════════════════════════════
        // UI HELPERS
        // ════════════════════════════════════════════════════════════════════

        private void SetCombinedBusy(bool busy)
        {
            _combinedBusy = busy;
            // The AppStarting cursor signals background work while the window stays usable; null
            // restores the inherited cursor.
            Cursor = busy ? System.Windows.Input.Cursors.AppStarting : null;
            // Stop is enabled only while a run is active.
            BtnCancelAll.IsEnabled = busy;
            // The run buttons are disabled while work runs and re-enabled when it ends.
            UpdateCombinedActions();
        }

        /// <summary>
        /// Recomputes the run buttons. A queue counts only if it has files and passes silent
        /// validation, and both buttons need at least one such queue, no run in progress and no
        /// active countdown.
        /// </summary>
        private void UpdateCombinedActions()
        {
            // && short-circuits, so an empty queue skips validation entirely.
            bool hasAcad = _dwgFiles.Count > 0 && ValidateAcadConfig(showError: false);
            bool hasRvt = _rvtFiles.Count > 0 && ValidateRvtConfig(showError: false);
            bool hasSomething = hasAcad || hasRvt;
            // An enabled countdown timer is how the window knows a schedule is waiting.
            bool scheduled = _combinedCountdownTimer.IsEnabled;

            bool canRun = hasSomething && !_combinedBusy && !scheduled;
            // The null checks allow calls made before these buttons are assigned.
            if (BtnExportAll != null) BtnExportAll.IsEnabled = canRun;
            if (BtnScheduleAll != null) BtnScheduleAll.IsEnabled = canRun;
        }

        private void Log(string message, Color? color = null)
        {
            // Calls from other threads are posted to the dispatcher at background priority and
            // return at once, so the caller does not wait for the log.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => Log(message, color), DispatcherPriority.Background);
                return;
            }
            // Each entry is one Run with a time stamp and a trailing newline; the default colour
            // is a light grey.
            var run = new Run($"[{DateTime.Now:HH:mm:ss}] {message}\n")
            {
                Foreground = color.HasValue
                    ? new SolidColorBrush(color.Value)
                    : new SolidColorBrush(Color.FromRgb(173, 173, 173))
            };
            // The count is checked before adding, so the log grows to 2001 entries, then clears
            // and restarts at one.
            if (TxtLog.Inlines.Count > 2000) TxtLog.Inlines.Clear();
            TxtLog.Inlines.Add(run);
            LogScroller.ScrollToBottom();
        }

        private void BtnClearLog_Click(object sender, RoutedEventArgs e) => TxtLog.Inlines.Clear();

        private void SetStatus(string msg, Color? color = null)
        {
            TxtStatus.Text = msg;
            // White is the default status colour when none is given.
            TxtStatus.Foreground = color.HasValue
                ? new SolidColorBrush(color.Value) : Brushes.White;
        }

        // ════════════════════════════════════════════════════════════════════
        // TRAY & CLOSE
        // ════════════════════════════════════════════════════════════════════
        private void InitTrayIcon()
        {
            System.Drawing.Icon icon;
            // Uses the executable's own icon, falling back to the system application icon if
            // extraction throws.
            try { icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }
            catch { icon = System.Drawing.SystemIcons.Application; }

            // Stays hidden until OnClosing hides the window; ShowFromTray and ForceExit hide it
            // again.
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = icon,
                Text = "BimPlot",
                Visible = false
            };

            // The menu is mirrored for right-to-left languages to match the window's
            // FlowDirection.
            var menu = new System.Windows.Forms.ContextMenuStrip
            {
                RightToLeft = CombinedPrintScheduler.Localization.LanguageManager.GetFlowDirection() ==
                              System.Windows.FlowDirection.RightToLeft
                    ? System.Windows.Forms.RightToLeft.Yes
                    : System.Windows.Forms.RightToLeft.No
            };
            var showItem = new System.Windows.Forms.ToolStripMenuItem("📋  " + Resources.Tray_ShowWindow);
            var exitItem = new System.Windows.Forms.ToolStripMenuItem("✖   " + Resources.Tray_Exit);
            showItem.Click += (s, _) => ShowFromTray();
            exitItem.Click += (s, _) => ForceExit();
            // Bold marks the show item as the default action, which a double-click also performs.
            showItem.Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold);
            menu.Items.Add(showItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (s, _) => ShowFromTray();
        }

        private void ShowFromTray()
        {
            // Reverses OnClosing: the tray icon goes away, then the window is shown, restored and
            // focused.
            _trayIcon.Visible = false;
            Show(); WindowState = WindowState.Normal; Activate(); Focus();
        }

        private void ForceExit()
        {
            // Set first, so that OnClosing lets the close through instead of hiding to the tray
            // again.
            _exitFromTray = true;
            _trayIcon.Visible = false; _trayIcon.Dispose();
            // Cancels any run and schedule and stops the timer before shutting the application
            // down.
            _combinedCts?.Cancel();
            _combinedScheduleCts?.Cancel();
            _combinedCountdownTimer?.Stop();
            Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // An exit from the tray menu closes normally.
            if (_exitFromTray) { base.OnClosing(e); return; }

            bool hasCountdown = _combinedCountdownTimer.IsEnabled;
            bool isBusy = _combinedBusy;

            // While a run or countdown is active, closing only hides the window so the work
            // continues; the tray icon and balloon are the way back.
            if (hasCountdown || isBusy)
            {
                e.Cancel = true;
                Hide();
                _trayIcon.Visible = true;
                // The balloon prefers the export-in-progress text, then the schedule's
                // description, then a generic line.
                var reason = isBusy ? Resources.Tray_ExportInProgress
                    : _combinedScheduleInfo != null ? string.Format(Resources.Tray_Schedule, _combinedScheduleInfo.Describe())
                    : Resources.Tray_RunningInBackground;
                // 4000 is the requested balloon timeout in milliseconds.
                _trayIcon.ShowBalloonTip(4000, Resources.Tray_BalloonTitle,
                    reason + "\n" + Resources.Tray_BalloonHint, System.Windows.Forms.ToolTipIcon.Info);
                return;
            }

            // A normal close disposes the tray icon and cancels both tokens; with nothing busy or
            // counting down, there is no active run for them to stop.
            _trayIcon?.Dispose();
            _combinedCts?.Cancel();
            _combinedScheduleCts?.Cancel();
            _combinedCountdownTimer?.Stop();
            base.OnClosing(e);
        }
    }
}
