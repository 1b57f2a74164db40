/*
 * Provides modal message boxes in one styled window. Confirm returns whether OK was pressed, Alert
 * shows a one-button notice with a coloured icon, and ConfirmThree reports one of three choices.
 * Each static entry point builds the window through the private constructor and sets an owner when
 * one is given. It then blocks in ShowDialog and reads the _result and _secondary flags that the
 * button handlers set before closing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneTec.Client
{
    /// <summary>
    /// 统一科技风确认弹窗
    /// </summary>
    public partial class TechConfirmWindow : Window
    {
        public enum DialogIcon { Info, Warning, Danger }

        /// <summary>
        /// Only the OK button sets this to true; closing any other way leaves it false, which
        /// callers read as cancel.
        /// </summary>
        private bool _result;
        /// <summary>
        /// Set by the secondary button; ConfirmThree checks it before _result.
        /// </summary>
        private bool _secondary;

        private TechConfirmWindow(string title, string message, string? note,
            string okText, string? cancelText, string? secondaryText = null)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;
            if (!string.IsNullOrWhiteSpace(note))
            {
                NoteText.Text = note;
                NoteText.Visibility = Visibility.Visible;
            }
            OkBtn.Content = okText;
            // A blank cancel text hides the cancel button, which is how Alert ends up with a
            // single button.
            if (!string.IsNullOrWhiteSpace(cancelText)) CancelBtn.Content = cancelText;
            else CancelBtn.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(secondaryText))
            {
                SecondaryBtn.Content = secondaryText;
                SecondaryBtn.Visibility = Visibility.Visible;
            }
            // OK gets keyboard focus once loaded, so keyboard activation lands on it.
            Loaded += (_, _) => Keyboard.Focus(OkBtn);
        }

        public static bool Confirm(FrameworkElement? owner, string title, string message,
            string? note = null, string okText = "确定", string cancelText = "取消")
        {
            var w = new TechConfirmWindow(title, message, note, okText, cancelText);
            // An owner that is not itself a Window is resolved to the window that contains it.
            if (owner != null) w.Owner = owner as Window ?? Window.GetWindow(owner);
            w.ShowDialog();
            return w._result;
        }

        public static void Alert(FrameworkElement? owner, string title, string message,
            string? note = null, string okText = "确定", DialogIcon icon = DialogIcon.Info)
        {
            var w = new TechConfirmWindow(title, message, note, okText, null);
            w.SetIcon(icon);
            if (owner != null) w.Owner = owner as Window ?? Window.GetWindow(owner);
            w.ShowDialog();
        }

        public void SetIcon(DialogIcon icon)
        {
            // Warning and Danger each get their own background and glyph colour pair; any other
            // value falls back to the Info pair.
            var (bg, fg) = icon switch
            {
                DialogIcon.Warning => ("#FBF3E4", "#A66A1F"),
                DialogIcon.Danger => ("#F7E9EB", "#B43E4B"),
                _ => ("#E4F3EC", "#16765D"),
            };
            var bgBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
            var fgBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
            // Frozen brushes are read-only, which lets WPF share them without change tracking.
            bgBrush.Freeze(); fgBrush.Freeze();
            IconBorder.Background = bgBrush;
            IconGlyph.Foreground = fgBrush;
        }

        public static Choice ConfirmThree(FrameworkElement? owner, string title, string message,
            string? note = null, string primaryText = "确定", string secondaryText = "次选项", string cancelText = "取消")
        {
            var w = new TechConfirmWindow(title, message, note, primaryText, cancelText, secondaryText);
            if (owner != null) w.Owner = owner as Window ?? Window.GetWindow(owner);
            w.ShowDialog();
            // The secondary flag wins over _result. If neither flag is set, for example when the
            // window is closed without a button, the result is Cancel.
            if (w._secondary) return Choice.Secondary;
            return w._result ? Choice.Primary : Choice.Cancel;
        }

        public enum Choice { Cancel, Primary, Secondary }

        private void Ok_Click(object sender, RoutedEventArgs e) { _result = true; Close(); }
        private void Secondary_Click(object sender, RoutedEventArgs e) { _secondary = true; Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { _result = false; Close(); }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is no longer down.
            // That case is ignored, so a quick click does not crash the dialog.
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch (InvalidOperationException) { } }
        }
    }
}
