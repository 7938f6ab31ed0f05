/*
 * Turns mouse-wheel ticks on an opted-in ScrollViewer into short eased animations toward a
 * remembered target offset. Setting IsSmoothScrollEnabled to true hooks the wheel and unload
 * handlers. The wheel handler moves a per-viewer target kept in a static dictionary, clamps it and
 * animates the CurrentVerticalOffset attached property. That property's change callback applies
 * each animated value with ScrollToVerticalOffset. A target is dropped when the feature is
 * switched off, when the viewer unloads, or when an animation ends at its target.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Smooth scrolling helpers that animate wheel input into glide-style motion.
    /// </summary>
    public static class SmoothScrollViewerHelper
    {
        public static bool GetIsSmoothScrollEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSmoothScrollEnabledProperty);
        }
        public static void SetIsSmoothScrollEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSmoothScrollEnabledProperty, value);
        }

        public static readonly DependencyProperty IsSmoothScrollEnabledProperty =
            DependencyProperty.RegisterAttached("IsSmoothScrollEnabled", typeof(bool), typeof(SmoothScrollViewerHelper), new PropertyMetadata(false, OnIsSmoothScrollEnabledChanged));

        public static double GetCurrentVerticalOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(CurrentVerticalOffsetProperty);
        }
        public static void SetCurrentVerticalOffset(DependencyObject obj, double value)
        {
            obj.SetValue(CurrentVerticalOffsetProperty, value);
        }

        /// <summary>
        /// ScrollViewer.VerticalOffset is read-only, so the animation runs on this attached
        /// property instead, and its change callback forwards every value to the viewer.
        /// </summary>
        public static readonly DependencyProperty CurrentVerticalOffsetProperty =
            DependencyProperty.RegisterAttached("CurrentVerticalOffset", typeof(double), typeof(SmoothScrollViewerHelper), new PropertyMetadata(0.0, OnCurrentVerticalOffsetChanged));

        private static void OnCurrentVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer sv)
            {
                sv.ScrollToVerticalOffset((double)e.NewValue);
            }
        }

        /// <summary>
        /// Only ScrollViewer targets react; on any other element the value is stored but has no
        /// effect.
        /// </summary>
        private static void OnIsSmoothScrollEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer sv)
            {
                if ((bool)e.NewValue)
                {
                    sv.PreviewMouseWheel += OnPreviewMouseWheel;
                    sv.Unloaded += OnScrollViewerUnloaded;
                }
                else
                {
                    sv.PreviewMouseWheel -= OnPreviewMouseWheel;
                    sv.Unloaded -= OnScrollViewerUnloaded;
                    _targetOffsets.Remove(sv);
                }
            }
        }

        private static void OnScrollViewerUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                _targetOffsets.Remove(sv);
            }
        }

        /// <summary>
        /// Keeps the pending target for each viewer, so rapid ticks build on the last target rather
        /// than on the offset the viewer has reached mid-animation.
        /// </summary>
        private static readonly Dictionary<ScrollViewer, double> _targetOffsets = new Dictionary<ScrollViewer, double>();

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer sv)) return;

            // Only for vertical scrolling and if there is something to scroll
            if (sv.ScrollableHeight <= 0) return;

            // When no target is stored, the step starts from the viewer's actual offset.
            if (!_targetOffsets.TryGetValue(sv, out double currentTarget))
            {
                currentTarget = sv.VerticalOffset;
            }

            // With a target of 100 and a ScrollableHeight of 150, a downward tick (negative Delta)
            // gives 195, which is clamped to 150. An upward tick from 50 gives -45, which is
            // clamped to 0.
            double scrollStep = 95.0;

            // Calculate new target based on scroll direction
            if (e.Delta < 0)
                currentTarget += scrollStep;
            else
                currentTarget -= scrollStep;

            // Clamp target within boundaries
            currentTarget = Math.Max(0, Math.Min(sv.ScrollableHeight, currentTarget));

            // Store the anchor target for subsequent mouse wheel ticks
            _targetOffsets[sv] = currentTarget;
            
            DoubleAnimation scrollAnim = new DoubleAnimation
            {
                From = sv.VerticalOffset,
                To = currentTarget,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Clears the stored target only when the offset ended within one pixel of it, so the
            // next tick starts from the real position.
            scrollAnim.Completed += (s, args) =>
            {
                if (Math.Abs(sv.VerticalOffset - currentTarget) < 1.0)
                {
                    _targetOffsets.Remove(sv);
                }
            };

            // Each animation starts from the current VerticalOffset and replaces any running one
            // on this property, so consecutive ticks glide on without jumping back.
            sv.BeginAnimation(CurrentVerticalOffsetProperty, scrollAnim);

            e.Handled = true; // Prevent immediate native scroll jump
        }
    }
}
