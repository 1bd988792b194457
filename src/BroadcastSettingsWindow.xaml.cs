/*
 * Modal settings dialog built entirely in code. The constructor fills the controls from saved
 * presets, or, when nothing was saved yet, from the site's HQ hint and VP9. The Save button
 * replaces Result with a new, configured preset and closes the dialog with true. Cancel closes
 * with false and leaves Result as the object that was passed in. Setting DialogResult needs the
 * window to have been opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenneTro
{
    public sealed class BroadcastSettingsWindow : Window
    {
        static readonly SolidColorBrush Fg    = RgbBrush(232, 234, 240);
        static readonly SolidColorBrush Muted = RgbBrush(155, 163, 188);
        static readonly SolidColorBrush Warn  = RgbBrush(201, 162, 39);
        static readonly SolidColorBrush Red   = RgbBrush(230, 57, 70);

        readonly CheckBox _hq;
        readonly RadioButton _vp9, _h264;

        /// <summary>
        /// Set to the incoming presets so the caller reads an unchanged value after a cancel; only
        /// Save replaces it.
        /// </summary>
        public BroadcastPresets Result { get; private set; } = null!;

        static SolidColorBrush RgbBrush(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

        public BroadcastSettingsWindow(BroadcastPresets current, bool? siteHq)
        {
            Result = current;
            Title = "ВАРЯГ LIVE — настройки эфира";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = RgbBrush(16, 18, 24);
            FontFamily = new FontFamily("Segoe UI");

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };

            root.Children.Add(Text("НАСТРОЙКИ ЭФИРА", 16, Fg, bold: true));
            root.Children.Add(Hint(
                "Сохраняются на этом компьютере. С ними «СТРИМ» запускает эфир сразу, без вопросов о качестве.",
                top: 4));

            _hq = new CheckBox
            {
                Content = Text("Только высокое качество (1080p)", 14, Fg),
                IsChecked = current.Configured ? current.Hq : (siteHq ?? false),
                Margin = new Thickness(0, 16, 0, 0),
            };
            root.Children.Add(_hq);
            root.Children.Add(Hint(
                "Только при хорошей связи: на слабой картинка будет рассыпаться вместо плавного снижения качества.",
                top: 2, left: 22));

            root.Children.Add(Text("Кодек", 14, Fg, top: 16));
            // Unconfigured presets always start on VP9. Configured ones show their saved codec,
            // which Load has already limited to the two constants.
            var vp9Selected = !current.Configured || current.Codec == BroadcastPresets.CodecVp9;
            _vp9 = new RadioButton
            {
                Content = Text("VP9 — чётче и плавнее на слабом канале (рекомендуется)", 14, Fg),
                GroupName = "codec",
                IsChecked = vp9Selected,
                Margin = new Thickness(0, 6, 0, 0),
            };
            _h264 = new RadioButton
            {
                Content = Text("H.264 — как раньше", 14, Fg),
                GroupName = "codec",
                IsChecked = !vp9Selected,
                Margin = new Thickness(0, 6, 0, 0),
            };
            root.Children.Add(_vp9);
            root.Children.Add(Hint(
                "Больше нагрузка на процессор. Если компьютер не справится, сайт сам вернёт H.264 на сутки.",
                top: 2, left: 22));
            root.Children.Add(_h264);

            root.Children.Add(Hint(
                "Что показывать — экран или окно — выбирается в окне браузера при каждом запуске эфира: "
                + "заранее выбрать его встроенный браузер не позволяет.",
                top: 16, color: Warn));
            root.Children.Add(Hint("Изменения действуют со следующего запуска эфира.", top: 6));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };
            var cancel = ActionButton("ОТМЕНА", primary: false);
            // IsCancel lets Esc trigger this button, so Esc closes the dialog with false.
            cancel.IsCancel = true;
            cancel.Click += (_, _) => DialogResult = false;
            var save = ActionButton("СОХРАНИТЬ", primary: true);
            // IsDefault lets Enter trigger Save.
            save.IsDefault = true;
            save.Click += (_, _) => Save();
            actions.Children.Add(cancel);
            actions.Children.Add(save);
            root.Children.Add(actions);

            Content = root;
        }

        void Save()
        {
            Result = new BroadcastPresets
            {
                Configured = true,
                Hq = _hq.IsChecked == true,
                Codec = _h264.IsChecked == true ? BroadcastPresets.CodecH264 : BroadcastPresets.CodecVp9,
            };
            // Setting DialogResult closes the window and returns true from ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// Wrapping text block whose margin sets only the top gap.
        /// </summary>
        static TextBlock Text(string s, double size, Brush color, bool bold = false, double top = 0) => new()
        {
            Text = s,
            FontSize = size,
            Foreground = color,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };

        /// <summary>
        /// Hint text is smaller and muted by default; the left margin indents it under its checkbox
        /// or radio button.
        /// </summary>
        static TextBlock Hint(string s, double top, double left = 0, Brush? color = null)
        {
            var hint = Text(s, 12, color ?? Muted);
            hint.Margin = new Thickness(left, top, 0, 0);
            return hint;
        }

        /// <summary>
        /// The left margin spaces the buttons apart; primary buttons get the red background.
        /// </summary>
        static Button ActionButton(string label, bool primary) => new()
        {
            Content = label,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = Brushes.White,
            Background = primary ? Red : RgbBrush(42, 47, 54),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = Cursors.Hand,
        };
    }
}
