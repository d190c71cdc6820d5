using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Explorer.Remote.Client.ViewModels;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Keeps the local clipboard and a remote session in step: local text and copied files go to
    /// the session, and what comes from the remote is put on the local clipboard without being sent
    /// back.
    /// </summary>
    public sealed class ClipboardSyncService : IDisposable
    {
        private const byte ClipboardPacket = 0xCB;
        private const byte TextPacket = 0x01;
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(nint hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(nint hwnd);

        public static byte[] SerializeText(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var packet = new byte[bytes.Length + 2];
            packet[0] = ClipboardPacket;
            packet[1] = TextPacket;
            bytes.CopyTo(packet, 2);
            return packet;
        }

        public static bool TryDeserializeText(byte[] data, out string text)
        {
            text = string.Empty;
            if (data == null || data.Length < 2 || data[0] != ClipboardPacket || data[1] != TextPacket) return false;
            text = Encoding.UTF8.GetString(data, 2, data.Length - 2);
            return true;
        }

        private readonly Window _window;
        private readonly RemoteSessionViewModel _session;
        private readonly nint _hwnd;
        private readonly HwndSource? _source;
        // The last content seen on either side, so an update we caused ourselves is not sent back.
        private string? _lastText;
        private string? _lastFiles;

        public ClipboardSyncService(Window window, RemoteSessionViewModel session)
        {
            _window = window;
            _session = session;
            _hwnd = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(_hwnd);
            _source?.AddHook(WndProc);
            AddClipboardFormatListener(_hwnd);
            VirtualClipboardService.Instance.OnFilesReceived += SetRemoteFiles;
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE)
            {
                OnLocalClipboardChanged();
            }
            return IntPtr.Zero;
        }

        private void OnLocalClipboardChanged()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                    var key = string.Join("|", files);
                    if (key == _lastFiles) return;
                    _lastFiles = key;
                    _session.OnLocalFilesCopied(files);
                }
                else if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (text == _lastText) return;
                    _lastText = text;
                    _ = _session.SendClipboardTextAsync(text);
                }
            }
            catch { /* Área de transferência ocupada por outro processo */ }
        }

        public void SetRemoteText(string text)
        {
            _window.Dispatcher.Invoke(() =>
            {
                _lastText = text;
                try { Clipboard.SetText(text); } catch { }
            });
        }

        public void SetRemoteFiles(string[] paths)
        {
            _window.Dispatcher.Invoke(() =>
            {
                _lastFiles = string.Join("|", paths);
                var list = new StringCollection();
                list.AddRange(paths);
                try { Clipboard.SetFileDropList(list); } catch { }
            });
        }

        public void Dispose()
        {
            VirtualClipboardService.Instance.OnFilesReceived -= SetRemoteFiles;
            RemoveClipboardFormatListener(_hwnd);
            _source?.RemoveHook(WndProc);
        }
    }
}
