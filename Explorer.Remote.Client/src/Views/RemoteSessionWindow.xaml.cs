using System;
using System.Windows;
using System.Windows.Input;
using Explorer.Remote.Client.Services;
using Explorer.Remote.Client.ViewModels;
using Explorer.Remote.Shared.Models;

namespace Explorer.Remote.Client.Views
{
    public partial class RemoteSessionWindow : Window
    {
        private ClipboardSyncService? _clipboardService;

        public RemoteSessionWindow()
        {
            InitializeComponent();

            // The clipboard listener needs the window handle, which exists from SourceInitialized on.
            SourceInitialized += (s, e) =>
            {
                if (Session != null)
                {
                    _clipboardService = new ClipboardSyncService(this, Session);
                    Session.ClipboardService = _clipboardService;
                }
            };
            // If SourceInitialized found no Session, _clipboardService stays null and nothing is
            // disposed.
            Closed += (s, e) => _clipboardService?.Dispose();
        }

        /// <summary>
        /// Read on every use, so a DataContext swapped later is picked up; null when it is not a
        /// RemoteSessionViewModel.
        /// </summary>
        private RemoteSessionViewModel? Session => DataContext as RemoteSessionViewModel;

        private void BtnTerminate_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SendMouse(InputEventType type, MouseEventArgs e, MouseButtonType button = MouseButtonType.None, int wheelDelta = 0)
        {
            // Before layout the size is zero, and dividing by it would send infinite or NaN
            // coordinates.
            if (Session == null || RemoteScreen.ActualWidth <= 0 || RemoteScreen.ActualHeight <= 0) return;
            var position = e.GetPosition(RemoteScreen);
            // Dividing by the rendered size gives 0 to 1 on any scale: x 480 on a control 960 wide
            // sends 0.5. The task is not awaited, so a slow send never holds up the UI thread.
            _ = Session.SendInputAsync(type, position.X / RemoteScreen.ActualWidth, position.Y / RemoteScreen.ActualHeight, button, wheelDelta);
        }

        private static MouseButtonType ToButton(MouseButton button) => button switch
        {
            MouseButton.Left => MouseButtonType.Left,
            MouseButton.Right => MouseButtonType.Right,
            MouseButton.Middle => MouseButtonType.Middle,
            _ => MouseButtonType.None
        };

        private void RemoteScreen_MouseMove(object sender, MouseEventArgs e)
        {
            SendMouse(InputEventType.MouseMove, e);
        }

        private void RemoteScreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Taking focus here lets later key events pass the IsKeyboardFocused check in SendKey.
            RemoteScreen.Focus();
            // The second press of a double click goes out as DoubleClick instead of a second
            // MouseDown.
            SendMouse(e.ClickCount == 2 ? InputEventType.DoubleClick : InputEventType.MouseDown, e, ToButton(e.ChangedButton));
        }

        private void RemoteScreen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SendMouse(InputEventType.MouseUp, e, ToButton(e.ChangedButton));
        }

        private void RemoteScreen_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            SendMouse(InputEventType.MouseWheel, e, wheelDelta: e.Delta);
        }

        private void SendKey(InputEventType type, KeyEventArgs e)
        {
            if (Session == null || !RemoteScreen.IsKeyboardFocused) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Key events carry no position, so both coordinates are zero.
            _ = Session.SendInputAsync(type, 0, 0, keyCode: KeyInterop.VirtualKeyFromKey(key));
            // Marking preview events handled stops keys such as Tab or arrows from also acting on
            // this window's own controls.
            e.Handled = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            SendKey(InputEventType.KeyDown, e);
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            SendKey(InputEventType.KeyUp, e);
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (Session != null && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                // One transfer at a time: SendFile ignores a file while another is under way.
                Session.SendFile(files[0]);
            }
        }
    }
}
