using System;
using System.Windows;

namespace cleaner.widget
{
    public static class WidgetManager
    {
        private static FloatingWindow? _widget;

        // Every public entry point may run on a background thread, so they must marshal to the
        // UI dispatcher before touching the window.
        private static bool RunOnUi(Action action)
        {
            // Returns true after running the action on the UI thread, blocking the caller. Returns
            // false when the caller is already on the UI thread or there is no Application, and
            // the caller then proceeds itself.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
                return true;
            }
            return false;
        }

        public static void ShowWidget()
        {
            if (RunOnUi(ShowWidget)) return; // re-runs on the UI thread

            if (_widget == null)
            {
                var widget = new FloatingWindow();
                // After a close the slot is emptied, so the next ShowWidget builds a fresh window.
                widget.Closed += (_, _) =>
                {
                    // Only clear the slot if it still holds this window.
                    if (ReferenceEquals(_widget, widget))
                    {
                        _widget = null;
                    }
                };
                _widget = widget;
                widget.Show();
            }
            else
            {
                // Pick up any position/opacity changes made since the last show.
                _widget.RefreshSettings();
                _widget.Show();
            }

            // Every show restores a minimized widget and reasserts topmost.
            _widget.WindowState = WindowState.Normal;
            _widget.Topmost = true;
        }

        public static void RefreshWidget()
        {
            if (RunOnUi(RefreshWidget)) return;
            _widget?.RefreshSettings();
        }

        public static void HideWidget()
        {
            if (RunOnUi(HideWidget)) return;
            _widget?.Hide();
        }

        public static void ToggleWidget()
        {
            if (RunOnUi(ToggleWidget)) return;

            // A widget that does not exist and a hidden widget are both treated as hidden.
            if (_widget == null || !_widget.IsVisible)
            {
                ShowWidget();
            }
            else
            {
                HideWidget();
            }
        }

        public static void SetOpacity(double opacity)
        {
            // Uses a lambda because the method group needs the opacity argument captured.
            if (RunOnUi(() => SetOpacity(opacity))) return;
            _widget?.SetWidgetOpacity(opacity);
        }
    }
}
