using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elderix.ZeroDoc
{
    /// <summary>
    /// A small borderless window shown while the DWG Sheet Stream window starts.
    /// </summary>
    internal static class StartupSplash
    {
        private static Window _window;

        /// <summary>
        /// True from Show until the splash window has closed.
        /// </summary>
        public static bool IsBusy { get; private set; }

        /// <summary>
        /// Shows the splash, then invokes start; its exception goes to onError, never out. The
        /// splash closes itself a few seconds later. False when no window could be shown.
        /// </summary>
        public static bool Show(ImageSource image, Action start, Action<Exception> onError)
        {
            try
            {
                var panel = new StackPanel { Margin = new Thickness(20) };
                if (image != null)
                    panel.Children.Add(new Image { Source = image, Width = 32, Height = 32, Margin = new Thickness(0, 0, 0, 10) });
                panel.Children.Add(new TextBlock { Text = "Starting DWG Sheet Stream\u2026", FontSize = 14 });
                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new Border { Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = panel }
                };
                window.Closed += (s, e) => { _window = null; IsBusy = false; };
                window.Show();
                _window = window;
                IsBusy = true;
            }
            catch
            {
                return false;
            }

            try
            {
                start();
            }
            catch (Exception ex)
            {
                try { onError?.Invoke(ex); } catch { }
            }

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
            return true;
        }

        public static void Close()
        {
            try { _window?.Close(); } catch { }
        }
    }
}
