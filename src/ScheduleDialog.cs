/*
 * Defines a schedule descriptor and a WPF dialog that builds one from user input. The dialog
 * stacks one input row per recurrence kind in the same grid cell, and Refresh shows only the row
 * matching the kind combo's selected index. On OK, BtnOk_Click checks the visible row's text and
 * stores a ScheduleInfo in Result. It then closes with DialogResult true, while a failed check
 * shows a message and keeps the dialog open. ScheduleInfo.GetNextRun computes the next firing
 * instant after a given time, and Describe builds a localized summary. The index order 0 Once, 1
 * Daily, 2 Weekly, 3 Hourly is shared by the combo items, Refresh and BtnOk_Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CombinedPrintScheduler.Properties;
using CombinedPrintScheduler.Localization;

namespace CombinedPrintScheduler
{
    /// <summary>Schedule recurrence type.</summary>
    public enum RecurrenceKind { Once, Daily, Weekly, Hourly }

    /// <summary>Descriptor for when the job should run and whether it repeats.</summary>
    public class ScheduleInfo
    {
        /// <summary>
        /// Kind decides which of the other properties GetNextRun and Describe read; the remaining
        /// properties are ignored for that kind.
        /// </summary>
        public RecurrenceKind Kind { get; set; }

        /// <summary>For Once&mdash;exact date+time.</summary>
        public DateTime     FirstRun   { get; set; }

        /// <summary>For Daily / Weekly — time of day.</summary>
        public TimeSpan     TimeOfDay  { get; set; }

        /// <summary>For Weekly — day of week.</summary>
        public DayOfWeek    WeekDay    { get; set; }

        /// <summary>For Hourly — interval count in hours.</summary>
        public int          IntervalHours { get; set; }

        /// <summary>
        /// Returns the next exact DateTime this schedule should fire, starting after <paramref name="after"/>.
        /// </summary>
        public DateTime GetNextRun(DateTime after)
        {
            switch (Kind)
            {
                case RecurrenceKind.Once:
                    // FirstRun is returned unchanged, even when it lies at or before after.
                    return FirstRun;

                case RecurrenceKind.Daily:
                {
                    // Example: after is 10:30 and TimeOfDay is 08:00, so the candidate is today at
                    // 08:00. That is not later than after, so the result is tomorrow at 08:00. An
                    // exact match also moves a day, so the result is always strictly later.
                    var candidate = after.Date.Add(TimeOfDay);
                    if (candidate <= after) candidate = candidate.AddDays(1);
                    return candidate;
                }

                case RecurrenceKind.Weekly:
                {
                    var candidate = after.Date.Add(TimeOfDay);
                    // Days forward from the candidate's weekday to WeekDay, from 0 to 6; adding 7
                    // keeps the value non-negative before the modulo. Example: WeekDay Monday (1)
                    // and a Friday candidate (5) give (1 - 5 + 7) % 7 = 3.
                    int diff = ((int)WeekDay - (int)candidate.DayOfWeek + 7) % 7;
                    // Same weekday but the time has already passed or is exactly now, so jump a
                    // full week ahead.
                    if (diff == 0 && candidate <= after) diff = 7;
                    return candidate.AddDays(diff);
                }

                case RecurrenceKind.Hourly:
                    // Counts from the supplied instant rather than a fixed anchor, so the result
                    // shifts with each argument; the dialog only accepts intervals of at least 1.
                    return after.AddHours(IntervalHours);

                default:
                    // Reached only for Kind values outside the declared enum members.
                    return FirstRun;
            }
        }

        /// <summary>
        /// Daily and Weekly pass hours and minutes as separate integers, so the resource format
        /// strings must place and pad them.
        /// </summary>
        public string Describe()
        {
            switch (Kind)
            {
                case RecurrenceKind.Once:
                    // In a custom format, '/' is replaced by the current culture's date separator,
                    // so the output can differ between cultures.
                    return string.Format(Resources.Schedule_Desc_Once, FirstRun.ToString("dd/MM/yyyy HH:mm"));
                case RecurrenceKind.Daily:
                    return string.Format(Resources.Schedule_Desc_Daily, TimeOfDay.Hours, TimeOfDay.Minutes);
                case RecurrenceKind.Weekly:
                    return string.Format(Resources.Schedule_Desc_Weekly, LocalizedDay(WeekDay), TimeOfDay.Hours, TimeOfDay.Minutes);
                case RecurrenceKind.Hourly:
                    return string.Format(Resources.Schedule_Desc_Hourly, IntervalHours);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps each weekday to its resource string; a value outside Sunday to Saturday falls back
        /// to the enum name.
        /// </summary>
        static string LocalizedDay(DayOfWeek d)
        {
            switch (d)
            {
                case DayOfWeek.Sunday:    return Resources.Day_Sunday;
                case DayOfWeek.Monday:    return Resources.Day_Monday;
                case DayOfWeek.Tuesday:   return Resources.Day_Tuesday;
                case DayOfWeek.Wednesday: return Resources.Day_Wednesday;
                case DayOfWeek.Thursday:  return Resources.Day_Thursday;
                case DayOfWeek.Friday:    return Resources.Day_Friday;
                case DayOfWeek.Saturday:  return Resources.Day_Saturday;
                default:                  return d.ToString();
            }
        }
    }

    /// <summary>
    /// Dialog for configuring when a queued print job should run.
    /// Result is available via the <see cref="Result"/> property.
    /// </summary>
    public class ScheduleDialog : Window
    {
        /// <summary>
        /// Stays null until OK passes validation, so it is still null after Cancel or closing the
        /// window.
        /// </summary>
        public ScheduleInfo Result { get; private set; }

        // ── UI elements ──────────────────────────────────────────────────────
        readonly ComboBox  _cbKind;

        // Once
        readonly StackPanel   _onceRow;
        /// <summary>
        /// The Once date and time are combined into FirstRun only when OK is pressed.
        /// </summary>
        readonly DatePicker   _onceDatePicker;
        readonly TextBox      _onceTimeBox;

        // Daily
        readonly StackPanel   _dailyRow;
        readonly TextBox      _dailyTimeBox;

        // Weekly
        readonly StackPanel   _weeklyRow;
        readonly ComboBox     _weeklyDayCb;
        readonly TextBox      _weeklyTimeBox;

        // Hourly
        readonly StackPanel   _hourlyRow;
        /// <summary>
        /// Holds the interval count as raw text; it is parsed only when OK is pressed.
        /// </summary>
        readonly TextBox      _hourlyBox;

        /// <summary>
        /// Sits in grid row 4 and stays collapsed until Err writes a message.
        /// </summary>
        readonly TextBlock    _errorBlock;

        public ScheduleDialog()
        {
            // The whole layout is built in code; field initialisation order matters because
            // Refresh reads all four row panels.
            Title   = Properties.Resources.ScheduleDialog_Title;
            Width   = 420; Height = 300;
            ResizeMode           = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Applied to the window and both combos so the layout follows the language's reading
            // direction.
            FlowDirection = LanguageManager.GetFlowDirection(null);
            Background   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x25, 0x26));
            Foreground   = System.Windows.Media.Brushes.WhiteSmoke;
            FontFamily   = new FontFamily("Segoe UI");
            FontSize     = 13;

            var root = new Grid { Margin = new Thickness(18) };
            // Content rows are at indexes 0, 2, 4 and 6, separated by fixed spacer rows of 8, 8
            // and 12; the Grid.SetRow calls below rely on these even indexes.
            AddRows(root,
                GridLength.Auto, new GridLength(8),
                GridLength.Auto, new GridLength(8),
                GridLength.Auto, new GridLength(12),
                GridLength.Auto);

            // 1. Kind selector
            var kindRow = MakeRow();
            kindRow.Children.Add(Lbl(Properties.Resources.Schedule_Kind));
            _cbKind = new ComboBox { Width = 210, FlowDirection = LanguageManager.GetFlowDirection(null), Margin = new Thickness(6, 0, 0, 0) };
            // The order of these four items defines the index mapping used by Refresh and
            // BtnOk_Click, so reordering them requires updating both.
            _cbKind.Items.Add("📅  " + Properties.Resources.Schedule_Once);
            _cbKind.Items.Add("🔁  " + Properties.Resources.Schedule_Daily);
            _cbKind.Items.Add("📆  " + Properties.Resources.Schedule_Weekly);
            _cbKind.Items.Add("⏱  " + Properties.Resources.Schedule_Hourly);
            _cbKind.SelectedIndex = 0;
            // Subscribed after SelectedIndex is set, so no Refresh runs before the row panels
            // exist; the first Refresh is called at the end of the constructor.
            _cbKind.SelectionChanged += (_, __) => Refresh();
            kindRow.Children.Add(_cbKind);
            Grid.SetRow(kindRow, 0);
            root.Children.Add(kindRow);

            // 2. Once row
            _onceDatePicker = new DatePicker { SelectedDate = DateTime.Today, Foreground = System.Windows.Media.Brushes.WhiteSmoke, Width = 145 };
            // TB caps input at 5 characters, which fits the "HH:mm" form that ParseTime accepts.
            _onceTimeBox    = TB("08:00", 65);
            _onceRow        = MakeRow(Lbl(Properties.Resources.Schedule_Date), _onceDatePicker, Lbl("  " + Properties.Resources.Schedule_Time), _onceTimeBox);

            // 3. Daily row
            _dailyTimeBox   = TB("08:00", 65);
            _dailyRow       = MakeRow(Lbl(Properties.Resources.Schedule_TimeOfDay), _dailyTimeBox);

            // 4. Weekly row
            _weeklyDayCb = new ComboBox { Width = 110, FlowDirection = LanguageManager.GetFlowDirection(null), Margin = new Thickness(6, 0, 0, 0) };
            // Listed Sunday to Saturday, matching _dayMap, so the selected index converts directly
            // into a DayOfWeek.
            foreach (var d in new[] { Properties.Resources.Day_Sunday, Properties.Resources.Day_Monday, Properties.Resources.Day_Tuesday,
                                      Properties.Resources.Day_Wednesday, Properties.Resources.Day_Thursday, Properties.Resources.Day_Friday,
                                      Properties.Resources.Day_Saturday })
                _weeklyDayCb.Items.Add(d);
            _weeklyDayCb.SelectedIndex = 0;
            _weeklyTimeBox = TB("08:00", 65);
            _weeklyRow     = MakeRow(Lbl(Properties.Resources.Schedule_DayOfWeek), _weeklyDayCb, Lbl("  " + Properties.Resources.Schedule_Time), _weeklyTimeBox);

            // 5. Hourly row
            _hourlyBox = TB("24", 55);
            // The default of 24 hours passes the minimum-of-1 check in BtnOk_Click.
            _hourlyRow = MakeRow(Lbl(Properties.Resources.Schedule_Every), _hourlyBox, Lbl(Properties.Resources.Schedule_Hours));

            // Overlay all recurrence rows in the same grid row
            var overlay = new Grid();
            // All four rows share one cell, so switching kinds swaps the visible row without
            // changing the window's layout.
            overlay.Children.Add(_onceRow);
            overlay.Children.Add(_dailyRow);
            overlay.Children.Add(_weeklyRow);
            overlay.Children.Add(_hourlyRow);
            Grid.SetRow(overlay, 2);
            root.Children.Add(overlay);

            // Error line
            _errorBlock = new TextBlock
            {
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Tomato),
                FontSize   = 11,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_errorBlock, 4);
            root.Children.Add(_errorBlock);

            // Buttons
            var btns = MakeRow();
            var ok     = MakeBtn(Properties.Resources.Button_OK,     true);
            var cancel = MakeBtn(Properties.Resources.Button_Cancel, false);
            ok.Margin  = new Thickness(0, 0, 8, 0);
            ok.Click     += BtnOk_Click;
            // Result is left untouched, so after Cancel it keeps any earlier value, or null.
            cancel.Click += (_, __) => { DialogResult = false; Close(); };
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            Grid.SetRow(btns, 6);
            root.Children.Add(btns);

            Content = root;
            // The initial call hides every row except Once, matching SelectedIndex 0.
            Refresh();
        }

        // ------------------------------------------------------------------
        void Refresh()
        {
            // Collapsed rows take no space, so the one visible row occupies the overlay cell
            // alone.
            _onceRow   .Visibility = _cbKind.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            _dailyRow  .Visibility = _cbKind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            _weeklyRow .Visibility = _cbKind.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            _hourlyRow .Visibility = _cbKind.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ------------------------------------------------------------------
        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Clears the previous message first, so only the current attempt's error is shown.
            _errorBlock.Visibility = Visibility.Collapsed;
            try
            {
                switch (_cbKind.SelectedIndex)
                {
                    case 0: // Once
                        if (_onceDatePicker.SelectedDate == null)
                        {
                            Err(Properties.Resources.Schedule_Error_PickDate);
                            return;
                        }
                        if (!ParseTime(_onceTimeBox.Text, out TimeSpan once))
                        {
                            Err(Properties.Resources.Schedule_Error_InvalidTime);
                            return;
                        }
                        // The picked date's midnight plus the parsed time; for example, the chosen
                        // day with 14:30 gives that day at 14:30 local time.
                        var fr = _onceDatePicker.SelectedDate.Value.Date.Add(once);
                        // Must be strictly after the clock at the moment OK is pressed; a time
                        // equal to now is rejected.
                        if (fr <= DateTime.Now) { Err(Properties.Resources.Schedule_Error_FutureTime); return; }
                        Result = new ScheduleInfo { Kind = RecurrenceKind.Once, FirstRun = fr };
                        break;

                    case 1: // Daily
                        if (!ParseTime(_dailyTimeBox.Text, out TimeSpan daily))
                        {
                            Err(Properties.Resources.Schedule_Error_InvalidTime);
                            return;
                        }
                        Result = new ScheduleInfo { Kind = RecurrenceKind.Daily, TimeOfDay = daily };
                        break;

                    case 2: // Weekly
                        if (!ParseTime(_weeklyTimeBox.Text, out TimeSpan weekly))
                        {
                            Err(Properties.Resources.Schedule_Error_InvalidTime);
                            return;
                        }
                        Result = new ScheduleInfo
                        {
                            Kind      = RecurrenceKind.Weekly,
                            WeekDay   = _dayMap[_weeklyDayCb.SelectedIndex],
                            TimeOfDay = weekly
                        };
                        break;

                    case 3: // Hourly
                        // Surrounding spaces are ignored; zero, negatives and non-numbers are
                        // rejected, and MaxLength limits the value to at most 99999.
                        if (!int.TryParse(_hourlyBox.Text.Trim(), out int hr) || hr < 1)
                        {
                            Err(Properties.Resources.Schedule_Error_MinHours);
                            return;
                        }
                        Result = new ScheduleInfo { Kind = RecurrenceKind.Hourly, IntervalHours = hr };
                        break;
                }

                // Reached only after a case has built Result; every failing check returns earlier
                // with the dialog still open.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Err(ex.Message); }
        }

        // ------------------------------------------------------------------
        static bool ParseTime(string s, out TimeSpan t)
        {
            // Tries a two-digit hour and then a one-digit hour, so both "08:00" and "8:00" parse.
            // Hours must be 0 to 23 and minutes 0 to 59, so "24:00" fails. Null input stays null
            // after ?. and simply fails to parse.
            return TimeSpan.TryParseExact(s?.Trim(), @"hh\:mm", null, out t)
                || TimeSpan.TryParseExact(s?.Trim(), @"h\:mm",  null, out t);
        }
        /// <summary>
        /// Only shows the message; each caller returns right after, which keeps the dialog open.
        /// </summary>
        void Err(string m) { _errorBlock.Text = m; _errorBlock.Visibility = Visibility.Visible; }

        /// <summary>
        /// Index i matches item i of _weeklyDayCb, Sunday first, and also matches the numeric
        /// values of DayOfWeek.
        /// </summary>
        static readonly DayOfWeek[] _dayMap = { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday,
                                                 DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
                                                 DayOfWeek.Saturday };

        // ------------------------------------------------------------------
        static void AddRows(Grid g, params GridLength[] heights)
        {
            // Heights are added in argument order, so row indexes follow the order of the
            // arguments.
            foreach (var h in heights)
                g.RowDefinitions.Add(new RowDefinition { Height = h });
        }
        static StackPanel MakeRow(params UIElement[] children)
        {
            // Children are laid out left to right in argument order; with no arguments the panel
            // starts empty and is filled later.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var c in children) sp.Children.Add(c);
            return sp;
        }
        /// <summary>
        /// Shared label style; the extra right padding separates each label from the control that
        /// follows it.
        /// </summary>
        static Label Lbl(string text) => new Label
        {
            Content = text, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.WhiteSmoke,
            VerticalAlignment = VerticalAlignment.Center,
            Padding    = new Thickness(2, 0, 6, 0)
        };
        /// <summary>
        /// MaxLength 5 applies to every box built here, including the hourly box.
        /// </summary>
        static TextBox TB(string text, double width) => new TextBox
        {
            Text = text, Width = width, MaxLength = 5,
            Padding = new Thickness(5, 3, 5, 3),
            Background  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48)),
            Foreground  = System.Windows.Media.Brushes.WhiteSmoke,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60)),
            BorderThickness = new Thickness(1),
            CaretBrush  = System.Windows.Media.Brushes.WhiteSmoke
        };
        /// <summary>
        /// The primary flag selects the blue background for OK and the grey one for Cancel; size
        /// and border are shared.
        /// </summary>
        static Button MakeBtn(string text, bool primary) => new Button
        {
            Content = text, Width = 90, Height = 32,
            Background  = new SolidColorBrush(primary
                ? System.Windows.Media.Color.FromRgb(0, 122, 204)
                : System.Windows.Media.Color.FromRgb(60, 60, 60)),
            Foreground  = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }
}
