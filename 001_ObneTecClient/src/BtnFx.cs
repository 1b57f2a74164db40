/*
 * Temporarily relabels and recolors a button to show success, busy or failure feedback, then puts
 * it back. Ok, Busy and Fail all go through Swap, which saves the button's original content and
 * local brushes once in an attached SwapState, applies a tinted label, plays the Press bounce, and
 * may start a DispatcherTimer kept in a second attached property. When that timer ticks, or when a
 * caller invokes Restore directly, Restore stops any pending timer and writes back the saved
 * values. Colors depend on whether the button's solid background counts as light.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ObneTec.Client
{
    public static class BtnFx
    {
        /// <summary>
        /// Each brush is frozen because these single static instances are assigned to every button
        /// that shows feedback.
        /// </summary>
        private static readonly Brush OkOnLight = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x76, 0x5D)));
        private static readonly Brush OkOnDark = Freeze(new SolidColorBrush(Color.FromRgb(0xD8, 0xF7, 0xE9)));
        private static readonly Brush BusyOnLight = Freeze(new SolidColorBrush(Color.FromRgb(0x5B, 0x6B, 0x64)));
        private static readonly Brush BusyOnDark = Freeze(new SolidColorBrush(Color.FromRgb(0xCF, 0xE8, 0xDD)));
        private static readonly Brush FailOnLight = Freeze(new SolidColorBrush(Color.FromRgb(0xC0, 0x50, 0x4D)));
        private static readonly Brush FailOnDark = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0xDD, 0xD9)));
        /// <summary>
        /// Attached properties keep the saved state and the timer on each button, so feedback on
        /// one button never touches another.
        /// </summary>
        private static readonly DependencyProperty SwapStateProperty =
            DependencyProperty.RegisterAttached("SwapState", typeof(SwapState), typeof(BtnFx), new PropertyMetadata(null));
        private static readonly DependencyProperty SwapTimerProperty =
            DependencyProperty.RegisterAttached("SwapTimer", typeof(DispatcherTimer), typeof(BtnFx), new PropertyMetadata(null));
        private enum BtnState { Ok, Busy, Fail }

        private static SolidColorBrush Freeze(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Scales the button down to `to` and animates it back to 1 over `ms` milliseconds, with a
        /// BackEase overshoot for the bounce.
        /// </summary>
        public static void Press(Button btn, double to = 0.94, int ms = 170)
        {
            if (btn == null) return;
            btn.RenderTransformOrigin = new Point(0.5, 0.5);
            var st = btn.RenderTransform as ScaleTransform;
            // A frozen transform cannot be animated, and any transform that is not a
            // ScaleTransform is replaced as well.
            if (st == null || st.IsFrozen)
            {
                st = new ScaleTransform(1, 1);
                btn.RenderTransform = st;
            }
            var dur = new Duration(TimeSpan.FromMilliseconds(ms));
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(to, 1.0, dur) { EasingFunction = ease });
            st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(to, 1.0, dur) { EasingFunction = ease });
        }

        public static void Ok(Button btn, string okText, int holdMs = 1800)
        {
            Swap(btn, okText, BtnState.Ok, holdMs, prefixOk: true, tintBorder: true);
        }

        /// <summary>
        /// With holdMs at 0, no timer is started, so the busy label stays until Restore or another
        /// swap replaces it.
        /// </summary>
        public static void Busy(Button btn, string busyText, int holdMs = 0)
        {
            Swap(btn, busyText, BtnState.Busy, holdMs, prefixOk: false, tintBorder: false);
        }

        public static void Fail(Button btn, string failText, int holdMs = 1800)
        {
            Swap(btn, failText, BtnState.Fail, holdMs, prefixOk: false, tintBorder: true);
        }

        public static void Restore(Button btn)
        {
            if (btn == null) return;
            if (btn.GetValue(SwapTimerProperty) is DispatcherTimer timer)
            {
                timer.Stop();
                btn.SetValue(SwapTimerProperty, null);
            }
            // Without saved state the button was never swapped, so there is nothing to restore.
            if (btn.GetValue(SwapStateProperty) is SwapState state)
            {
                btn.Content = state.Content;
                // If the value came from a style, ReadLocalValue returned UnsetValue when it was
                // saved, so ClearValue lets the style apply again instead of pinning a copied
                // value.
                if (state.HadLocalForeground)
                    btn.SetValue(Control.ForegroundProperty, state.Foreground);
                else
                    btn.ClearValue(Control.ForegroundProperty);
                if (state.HadLocalBorderBrush)
                    btn.SetValue(Control.BorderBrushProperty, state.BorderBrush);
                else
                    btn.ClearValue(Control.BorderBrushProperty);
                btn.SetValue(SwapStateProperty, null);
            }
        }

        public static Brush SuccessBrush(Button btn)
        {
            return StateBrush(btn, BtnState.Ok);
        }

        private sealed class SwapState
        {
            public object Content;
            public object Foreground;
            public bool HadLocalForeground;
            public object BorderBrush;
            public bool HadLocalBorderBrush;
        }

        private static void Swap(Button btn, string text, BtnState state, int holdMs, bool prefixOk = true, bool tintBorder = false)
        {
            if (btn == null) return;
            bool light = IsLightBackground(btn);

            // The originals are saved only on the first swap, so chaining Busy and then Ok still
            // restores the pre-Busy content rather than the busy text.
            if (!(btn.GetValue(SwapStateProperty) is SwapState prev))
            {
                var fg = btn.ReadLocalValue(Control.ForegroundProperty);
                var bb = btn.ReadLocalValue(Control.BorderBrushProperty);
                prev = new SwapState
                {
                    Content = btn.Content,
                    Foreground = fg,
                    HadLocalForeground = fg != DependencyProperty.UnsetValue,
                    BorderBrush = bb,
                    HadLocalBorderBrush = bb != DependencyProperty.UnsetValue
                };
                btn.SetValue(SwapStateProperty, prev);
            }
            // An older timer is stopped so an earlier hold cannot restore the button partway
            // through the new state.
            if (btn.GetValue(SwapTimerProperty) is DispatcherTimer old)
            {
                old.Stop();
                btn.SetValue(SwapTimerProperty, null);
            }

            Brush brush = StateBrush(btn, state);
            // For example, Ok(btn, "Saved") shows "✓ Saved", while Busy and Fail show their text
            // unchanged.
            btn.Content = prefixOk ? "✓ " + text : text;
            btn.Foreground = brush;
            // The border is tinted only on light backgrounds.
            if (light && tintBorder) btn.BorderBrush = brush;
            Press(btn);

            if (holdMs > 0)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(holdMs) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // The timer property is cleared only if it still holds this timer.
                    if (btn.GetValue(SwapTimerProperty) == timer) btn.SetValue(SwapTimerProperty, null);
                    Restore(btn);
                };
                btn.SetValue(SwapTimerProperty, timer);
                timer.Start();
            }
        }

        private static Brush StateBrush(Button btn, BtnState state)
        {
            bool light = IsLightBackground(btn);
            return state switch
            {
                BtnState.Ok => light ? OkOnLight : OkOnDark,
                BtnState.Busy => light ? BusyOnLight : BusyOnDark,
                _ => light ? FailOnLight : FailOnDark
            };
        }

        private static bool IsLightBackground(Button btn)
        {
            if (btn.Background is SolidColorBrush sc)
            {
                var c = sc.Color;
                // Rec. 601 luma weights: white (255,255,255) gives 1.0 and counts as light, while
                // (200,200,200) gives about 0.78 and counts as dark.
                double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                return lum > 0.85;
            }
            // A gradient, image or null background is treated as dark.
            return false;
        }
    }
}
