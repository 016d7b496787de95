// Stand-in for MahApps.Metro's dialogs (MahApps.Metro.Controls.Dialogs): message and progress dialogs shown over a MetroWindow, called members only.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative = 0,
        Affirmative = 1
    }

    /// <summary>Settings of a dialog; the progress and message dialogs here keep their standard look.</summary>
    public class MetroDialogSettings
    {
    }

    public static class DialogManager
    {
        /// <summary>Asks the user with a message box over the window; OK answers Affirmative, Cancel (or closing it) Negative.</summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            // Posted, not run at once, so that a caller inside a window event (e.g. Closing) has returned before the box opens.
            return window.Dispatcher.InvokeAsync(() =>
            {
                var buttons = style == MessageDialogStyle.AffirmativeAndNegative ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
                // A standard Windows message box appears here, whereas MahApps shows its own
                // dialog inside the window; the settings argument is never read.
                var answer = MessageBox.Show(window, message, title, buttons);
                return answer == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative;
            }).Task;
        }

        /// <summary>Shows a progress dialog over the window, which stays disabled until the dialog is closed.</summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message, bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.InvokeAsync(() =>
            {
                // This dialog is a separate borderless window, while MahApps overlays the dialog
                // inside the MetroWindow; isCancelable sets the button state here as well.
                var controller = new ProgressDialogController(window, title, message);
                controller.SetCancelable(isCancelable);
                return controller;
            }).Task;
        }
    }

    /// <summary>Drives an open progress dialog: title, message, progress state, cancel button, closing.</summary>
    public class ProgressDialogController
    {
        private readonly MetroWindow _owner;
        private readonly Window _dialog;
        private readonly TextBlock _title;
        private readonly TextBlock _message;
        private readonly MetroProgressBar _progressBar;
        private readonly Button _cancelButton;

        public event EventHandler Canceled;

        internal ProgressDialogController(MetroWindow owner, string title, string message)
        {
            _owner = owner;
            _title = new TextBlock { Text = title, FontSize = 26, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            _message = new TextBlock { Text = message, FontSize = 15, TextWrapping = TextWrapping.Wrap };
            _progressBar = new MetroProgressBar { Minimum = 0, Maximum = 1, Value = 0, Height = 6, Margin = new Thickness(0, 15, 0, 0) };
            _cancelButton = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(0, 15, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
            _cancelButton.Click += (sender, e) => Canceled?.Invoke(this, EventArgs.Empty);

            var panel = new StackPanel { Margin = new Thickness(30, 20, 30, 20) };
            panel.Children.Add(_title);
            panel.Children.Add(_message);
            panel.Children.Add(_progressBar);
            panel.Children.Add(_cancelButton);

            _dialog = new Window
            {
                Content = panel,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.Height,
                Width = Math.Max(400, owner.ActualWidth),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x41, 0xB1, 0xE1)),
                BorderThickness = new Thickness(0, 2, 0, 2),
                Title = title
            };
            if (owner.IsVisible)
            {
                _dialog.Owner = owner;
                _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                _dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            _dialog.Closed += (sender, e) =>
            {
                IsOpen = false;
                _owner.IsEnabled = true;
            };
            owner.IsEnabled = false;
            _dialog.Show();
        }

        public bool IsOpen { get; private set; } = true;

        public void SetIndeterminate()
        {
            Run(() => _progressBar.IsIndeterminate = true);
        }

        public void SetTitle(string title)
        {
            Run(() => _title.Text = title);
        }

        public void SetMessage(string message)
        {
            Run(() => _message.Text = message);
        }

        public void SetCancelable(bool value)
        {
            Run(() => _cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
        }

        public Task CloseAsync()
        {
            return _dialog.Dispatcher.InvokeAsync(() =>
            {
                if (IsOpen)
                    _dialog.Close();
            }).Task;
        }

        private void Run(Action action)
        {
            if (_dialog.Dispatcher.CheckAccess())
                action();
            else
                _dialog.Dispatcher.Invoke(action);
        }
    }
}
