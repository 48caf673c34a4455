/*
 * Lets the user build an output file name pattern as an ordered list of string tokens, shown as
 * removable chips, with a live sample path. The constructor copies the tokens, rebuilds the
 * variable buttons and renders the chips. Each add, remove or clear edits _tokens and then calls
 * RefreshChips, which rebuilds all chips and recomputes the preview. On OK the token list and the
 * trimmed date text are copied into the result properties and the dialog closes with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CombinedPrintScheduler.Localization;
using CombinedPrintScheduler.Properties;

namespace CombinedPrintScheduler
{
    public partial class PatternDialog : Window
    {
        /// <summary>
        /// Working copy of the pattern in display order; each entry is either a token starting with
        /// a brace or literal separator text, and joining them gives the pattern string.
        /// </summary>
        private readonly List<string> _tokens;
        private readonly string       _folder;
        /// <summary>
        /// Takes (pattern, date value) and returns the sample path shown in TxtPreview.
        /// </summary>
        private readonly Func<string, string, string> _previewBuilder;

        /// <summary>
        /// Both results stay null unless OK is clicked.
        /// </summary>
        public List<string> ResultTokens   { get; private set; }
        public string       ResultDateValue { get; private set; }

        // Pass the complete variable list from the caller (already filtered by scope)
        public PatternDialog(
            IEnumerable<string>        tokens,
            string                     dateValue,
            string                     folder,
            IEnumerable<string>        availableVarTokens = null,
            Func<string, string, string> previewBuilder   = null)
        {
            InitializeComponent();
            FlowDirection = Localization.LanguageManager.GetFlowDirection();
            LoadLocalizedStrings();

            _tokens   = new List<string>(tokens);
            // A null or empty folder falls back to a fixed sample folder, which is read only by
            // the default preview builder below.
            _folder   = string.IsNullOrEmpty(folder) ? @"C:\Output" : folder;
            // The default builder fills the pattern with the sample names Layout1 and Drawing1, so
            // a representative path can be shown without a real layout or drawing.
            _previewBuilder = previewBuilder ?? ((pattern, date) =>
                AutoCADExporter.BuildOutputPath(_folder, pattern, "Layout1", "Drawing1", date));

            // Assigned after _tokens and _previewBuilder, so any preview update raised by this
            // text change finds both already set.
            TxtDateValue.Text = dateValue ?? "";

            // Rebuild the variable tokens panel with what was passed in
            if (availableVarTokens != null)
            {
                // Replaces whatever buttons the panel already holds; when availableVarTokens is
                // null the panel is left as it is.
                WrapVarTokens.Children.Clear();
                foreach (var tok in availableVarTokens)
                {
                    // Tag carries the token that BtnAddToken_Click appends, and the fixed
                    // left-to-right flow keeps token text in order under right-to-left languages.
                    var btn = new Button
                    {
                        Content         = tok,
                        Tag             = tok,
                        FlowDirection   = System.Windows.FlowDirection.LeftToRight,
                        Style           = (Style)FindResource("BtnToken"),
                        Margin          = new Thickness(0, 0, 6, 3)
                    };
                    btn.Click += BtnAddToken_Click;
                    WrapVarTokens.Children.Add(btn);
                }
            }

            // Renders the initial chips and the first preview.
            RefreshChips();
        }

        private void LoadLocalizedStrings()
        {
            Title               = Properties.Resources.PatternDialog_Title;
            TxtInstruction.Text = Properties.Resources.Pattern_Instruction;
            TxtVarsLabel.Text   = Properties.Resources.Pattern_Variables;
            TxtSepsLabel.Text   = Properties.Resources.Pattern_Separators;
            BtnClearAllPat.Content = Properties.Resources.Button_ClearAll;
            LblDateValue.Content   = Properties.Resources.Pattern_DateValue;
            RunHelp1.Text       = Properties.Resources.Pattern_HelpLine1;
            RunHelp2.Text       = Properties.Resources.Pattern_HelpLine2;
            RunHelp3.Text       = Properties.Resources.Pattern_HelpLine3;
            RunHelp4.Text       = Properties.Resources.Pattern_HelpLine4;
            TxtPreviewLabel.Text = Properties.Resources.Label_Preview;
            BtnPatOk.Content    = "✔  " + Properties.Resources.Button_OK;
            BtnPatCancel.Content = Properties.Resources.Button_Cancel;
        }

        // ── Chip management ───────────────────────────────────────────────────
        private void RefreshChips()
        {
            // Rebuilds every chip from scratch, so each chip's captured index always matches its
            // current position in _tokens.
            PatternCanvas.Children.Clear();
            for (int i = 0; i < _tokens.Count; i++)
                PatternCanvas.Children.Add(MakeChip(_tokens[i], i));
            UpdatePreview();
        }

        private UIElement MakeChip(string token, int index)
        {
            // Entries starting with a brace are styled as variables; anything else is styled as a
            // separator, in bold.
            bool isTok = token.StartsWith("{");
            var border = new Border
            {
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(isTok ? 8 : 6, 4, 5, 4),
                Margin          = new Thickness(2, 2, 2, 2),
                Background      = new System.Windows.Media.SolidColorBrush(
                    isTok ? System.Windows.Media.Color.FromRgb(27, 58, 75)
                          : System.Windows.Media.Color.FromRgb(51, 51, 54)),
                BorderBrush     = new System.Windows.Media.SolidColorBrush(
                    isTok ? System.Windows.Media.Color.FromRgb(0, 122, 204)
                          : System.Windows.Media.Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };

            var panel = new StackPanel
            {
                Orientation     = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection   = System.Windows.FlowDirection.LeftToRight
            };

            var txt = new TextBlock
            {
                Text         = token,
                FontFamily   = new System.Windows.Media.FontFamily("Consolas"),
                FontSize     = isTok ? 12 : 13,
                FontWeight   = isTok ? System.Windows.FontWeights.Normal
                                     : System.Windows.FontWeights.Bold,
                Foreground   = new System.Windows.Media.SolidColorBrush(
                    isTok ? System.Windows.Media.Color.FromRgb(78, 201, 176)
                          : System.Windows.Media.Color.FromRgb(133, 133, 133)),
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection     = System.Windows.FlowDirection.LeftToRight
            };

            var rmBtn = new Button
            {
                Content         = "×",
                FontSize        = 13,
                Padding         = new Thickness(4, 0, 0, 1),
                Margin          = new Thickness(4, 0, 0, 0),
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground      = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(85, 85, 85)),
                Cursor          = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            rmBtn.MouseEnter += (s, _) => ((Button)s).Foreground =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 71, 71));
            rmBtn.MouseLeave += (s, _) => ((Button)s).Foreground =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(85, 85, 85));
            // Removal uses the index captured when the chip was built; the immediate RefreshChips
            // keeps the indices in step. Example: removing index 1 from [A, B, C] leaves [A, C],
            // and C's new chip gets index 1.
            rmBtn.Click += (s, _) => { _tokens.RemoveAt(index); RefreshChips(); };

            panel.Children.Add(txt);
            panel.Children.Add(rmBtn);
            border.Child = panel;
            return border;
        }

        private void BtnAddToken_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button or has no string Tag appends an empty token.
            string tok = (sender as Button)?.Tag as string ?? "";
            _tokens.Add(tok);
            RefreshChips();
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            _tokens.Clear();
            RefreshChips();
        }

        private void TxtDateValue_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => UpdatePreview();

        private void UpdatePreview()
        {
            // Example: ["{LayoutName}", "-", "{Date}"] gives "{LayoutName}-{Date}". An empty list
            // previews a default pattern, but _tokens itself stays empty.
            string pattern = _tokens.Count > 0 ? string.Concat(_tokens)
                : "{LayoutName}_{DrawingName}_{Date}";
            // A blank date box previews today's date in yyyyMMdd form; other text is trimmed and
            // used as is.
            string dv = string.IsNullOrWhiteSpace(TxtDateValue?.Text)
                ? DateTime.Today.ToString("yyyyMMdd")
                : TxtDateValue.Text.Trim();
            // This method can run while XAML controls are still initializing,
            // so only update preview when the preview control already exists.
            if (TxtPreview == null)
                return;

            TxtPreview.Text = _previewBuilder(pattern, dv);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            ResultTokens    = new List<string>(_tokens);
            // Unlike the preview, a blank date is returned as an empty string, not today's date.
            ResultDateValue = TxtDateValue?.Text?.Trim() ?? "";
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult    = true;
        }

        /// <summary>
        /// Leaves ResultTokens and ResultDateValue null.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
