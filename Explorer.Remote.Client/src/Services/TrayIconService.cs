using System;
using System.Runtime.InteropServices;
using Window = System.Windows.Window;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Serviço nativo de bandeja do sistema (System Tray / Notification Area) para janelas WPF.
    /// Interface em Português-BR.
    /// </summary>
    public class TrayIconService : IDisposable
    {
        private const int WM_USER = 0x0400;
        public const int WM_TRAYICON = WM_USER + 1024; // 0x0800 (2048)
        
        private const int NIM_ADD = 0x00000000;
        private const int NIM_MODIFY = 0x00000001;
        private const int NIM_DELETE = 0x00000002;
        
        private const int NIF_MESSAGE = 0x00000001;
        private const int NIF_ICON = 0x00000002;
        private const int NIF_TIP = 0x00000004;
        private const int NIF_INFO = 0x00000010;
        
        private const int WM_LBUTTONUP = 0x0202;        // Clique único esquerdo
        private const int WM_LBUTTONDBLCLK = 0x0203;    // Clique duplo esquerdo
        private const int WM_RBUTTONUP = 0x0205;        // Clique direito

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public nint hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public nint hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public nint hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        public const string BringToFrontMessageName = "DeskView_BringToFront_Msg_9482";

        public static readonly uint WM_BRINGTOFRONT = RegisterWindowMessage(BringToFrontMessageName);
        private static readonly nint HWND_BROADCAST = new(0xffff);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern nint LoadIcon(nint hInstance, nint lpIconName);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern nint ExtractAssociatedIcon(nint hInst, System.Text.StringBuilder lpIconPath, out ushort lpiIcon);

        public static void SignalExistingInstance()
        {
            try
            {
                if (WM_BRINGTOFRONT != 0)
                {
                    PostMessage(HWND_BROADCAST, WM_BRINGTOFRONT, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch { }
        }

        private readonly Window _window;
        private nint _hwnd;
        private bool _isCreated = false;
        private nint _hIcon = IntPtr.Zero;

        // Menus
        private System.Windows.Controls.ContextMenu? _trayContextMenu;

        public TrayIconService(Window window)
        {
            _window = window;
        }

        /// <summary>
        /// Inicializa o ícone na bandeja do Windows e intercepta as mensagens da janela.
        /// </summary>
        public void Initialize()
        {
            // 1. Obter o identificador único da janela (necessário para o par do Win32)
            _hwnd = new System.Windows.Interop.WindowInteropHelper(_window).EnsureHandle();
            
            // 2. Inscrever o hook de mensagens da janela
            var source = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
            source?.AddHook(WndProc);

            // 3. Carregar ícone da aplicação nativa ou padrão do Windows
            _hIcon = GetAppIconHandle();

            // 4. Criar e exibir ícone na Notification Area (Bandeja do Relógio)
            CreateTrayIcon();

            // 5. Construir o menu de contexto amigável do clique direito
            BuildContextMenu();
        }

        private nint GetAppIconHandle()
        {
            try
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                {
                    var sb = new System.Text.StringBuilder(exePath);
                    ushort index = 0;
                    var extracted = ExtractAssociatedIcon(IntPtr.Zero, sb, out index);
                    if (extracted != IntPtr.Zero)
                    {
                        return extracted;
                    }
                }
            }
            catch { }

            // Fallback para ícone padrão da aplicação (IDI_APPLICATION = 32512)
            return LoadIcon(IntPtr.Zero, (nint)32512);
        }

        private void CreateTrayIcon()
        {
            var data = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_TRAYICON,
                hIcon = _hIcon,
                szTip = "DeskView — Acesso Remoto"
            };

            _isCreated = Shell_NotifyIcon(NIM_ADD, ref data);
        }

        public void ShowBalloon(string title, string message)
        {
            if (!_isCreated) return;

            var data = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_INFO,
                szInfoTitle = title,
                szInfo = message,
                dwInfoFlags = 1 // NIIF_INFO
            };

            Shell_NotifyIcon(NIM_MODIFY, ref data);
        }

        private void BuildContextMenu()
        {
            _trayContextMenu = new System.Windows.Controls.ContextMenu();
            
            // Opção 1: Abrir DeskView (Traz a janela pro primeiro plano)
            var menuOpen = new System.Windows.Controls.MenuItem
            {
                Header = "Abrir DeskView",
                FontWeight = System.Windows.FontWeights.Bold
            };
            menuOpen.Click += (s, e) => RestoreWindow();
            _trayContextMenu.Items.Add(menuOpen);

            // Listagem de sessões ativas
            if (_window is MainWindow mainWin && mainWin.DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
            {
                var activeIds = vm.GetActiveSessionDeviceIds();
                if (activeIds != null && activeIds.Count > 0)
                {
                    _trayContextMenu.Items.Add(new System.Windows.Controls.Separator());
                    foreach (var devId in activeIds)
                    {
                        var sessItem = new System.Windows.Controls.MenuItem
                        {
                            Header = $"🖥\uFE0F Sessão com [{devId}] (Restaurar Janela)",
                            FontWeight = System.Windows.FontWeights.SemiBold
                        };
                        sessItem.Click += (s, e) => vm.RestoreSessionWindow(devId);
                        _trayContextMenu.Items.Add(sessItem);
                    }
                }
            }

            _trayContextMenu.Items.Add(new System.Windows.Controls.Separator());

            // Opção 2: Configurar Senha Fixa ou Segurança
            var settingsItem = new System.Windows.Controls.MenuItem
            {
                Header = "🔒 Configurações de Segurança..."
            };
            settingsItem.Click += (s, e) =>
            {
                RestoreWindow();
                var win = new Views.SecuritySettingsWindow
                {
                    Owner = _window
                };
                win.ShowDialog();
            };
            _trayContextMenu.Items.Add(settingsItem);

            _trayContextMenu.Items.Add(new System.Windows.Controls.Separator());

            // Opção 3: Encerrar (Quit)
            var quitItem = new System.Windows.Controls.MenuItem
            {
                Header = "❌ Sair do DeskView"
            };
            quitItem.Click += (s, e) =>
            {
                if (_window is MainWindow mainWindow)
                {
                    mainWindow.ExitApplication();
                }
                else
                {
                    System.Windows.Application.Current.Shutdown();
                }
            };
            _trayContextMenu.Items.Add(quitItem);
        }

        private void RestoreWindow()
        {
            _window.Dispatcher.Invoke(() =>
            {
                _window.Show();
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                
                _window.Activate();
                _window.Focus();

                // Resincroniza as janelas de sessão ativas após restaurar a janela pai
                if (_window is MainWindow mainWin && 
                    mainWin.DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
                {
                    vm.RestoreActiveSessionWindows();
                }
            });
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // 1) Sinal enviado por outra instância do EXE pedindo para trazer esta janela à frente
            if (WM_BRINGTOFRONT != 0 && msg == (int)WM_BRINGTOFRONT)
            {
                RestoreWindow();
                handled = true;
                return IntPtr.Zero;
            }

            // 2) Interações da tray icon
            if (msg == WM_TRAYICON)
            {
                var eventId = lParam.ToInt32();

                if (eventId == WM_LBUTTONUP || eventId == WM_LBUTTONDBLCLK)
                {
                    // Duplo/Clique Esquerdo: Restaura / Traz para o primeiro plano
                    RestoreWindow();
                    handled = true;
                }
                else if (eventId == WM_RBUTTONUP)
                {
                    // Clique Direito: Exibe o menu de opções nativo
                    BuildContextMenu();
                    if (_trayContextMenu != null)
                    {
                        // O SetForegroundWindow é essencial para o Windows saber o foco ao exibir o menu de contexto
                        SetForegroundWindow(_hwnd);
                        _trayContextMenu.IsOpen = true;
                    }
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_isCreated)
            {
                var data = new NOTIFYICONDATA
                {
                    cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                    hWnd = _hwnd,
                    uID = 1
                };
                Shell_NotifyIcon(NIM_DELETE, ref data);
                _isCreated = false;
            }

            if (_hIcon != IntPtr.Zero)
            {
                try { DestroyIcon(_hIcon); } catch { }
                _hIcon = IntPtr.Zero;
            }
        }
    }
}
