using System;
using System.Windows;
using System.Windows.Controls;
using Explorer.Remote.Client.ViewModels;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client;

public partial class MainWindow : Window
{
    private TrayIconService? _trayIconService;
    /// <summary>
    /// Set only by ExitApplication; while false, closing the window hides it to the tray instead.
    /// </summary>
    private bool _isRealExit;

    public MainWindow()
    {
        InitializeComponent();

        // Tray setup waits for Loaded so the window handle and DataContext from XAML exist.
        Loaded += (s, e) =>
        {
            _trayIconService = new TrayIconService(this);
            _trayIconService.Initialize();

            if (DataContext is MainViewModel vm)
            {
                vm.AttachWindow(this);
            }

            // Verificação de argumentos para inicialização minimizada (com o Windows)
            var rawArgs = Environment.GetCommandLineArgs();
            foreach (var arg in rawArgs)
            {
                if (arg.Equals("--autostart", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
                {
                    // Minimizing before Hide means a later restore from the tray starts from the
                    // minimized state.
                    WindowState = WindowState.Minimized;
                    Hide(); // Inicia oculto diretamente na bandeja do sistema
                    break;
                }
            }
        };
    }

    public void ExitApplication()
    {
        // Must be set before Close so OnClosing lets the close proceed instead of hiding.
        _isRealExit = true;
        // Invoke marshals to the UI thread, so this can be called from tray or background threads.
        Dispatcher.Invoke(() =>
        {
            // Disposing here and nulling the field makes the same dispose in OnClosing a no-op.
            _trayIconService?.Dispose();
            _trayIconService = null;
            Close();
            System.Windows.Application.Current.Shutdown();
        });
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_isRealExit)
        {
            // Interceptar Alt+F4 e botão X do canto superior para ocultar na bandeja
            e.Cancel = true;
            Hide();
        }
        else
        {
            _trayIconService?.Dispose();
            _trayIconService = null;
            base.OnClosing(e);
        }
    }

    private void HeaderBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            if (e.ClickCount == 2)
            {
                // Duplo clique no header maximiza/restaura a janela
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else
            {
                try
                {
                    // DragMove throws if the left button is no longer pressed when it runs.
                    DragMove();
                }
                catch { /* Ignore drag exceptions */ }
            }
        }
    }

    private void BtnMenu_Click(object sender, RoutedEventArgs e)
    {
        if (BtnMenu.ContextMenu != null)
        {
            // Re-read on every open so the check mark reflects the current state even if changed
            // outside the app.
            MenuAutostart.IsChecked = AutostartService.IsAutostartEnabled();
            BtnMenu.ContextMenu.PlacementTarget = BtnMenu;
            BtnMenu.ContextMenu.IsOpen = true;
        }
    }

    private void MenuAutostart_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is already toggled by the menu item when Click fires, so it is the new desired
        // state.
        AutostartService.SetAutostart(MenuAutostart.IsChecked);
    }

    private void BtnCardMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.ContextMenu != null)
        {
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Returns the session for a clicked card or context-menu item, or null when neither path
    /// yields one.
    /// </summary>
    private Explorer.Remote.Client.Models.SavedSessionItem? GetItemFromMenu(object sender)
    {
        if (sender is FrameworkElement fe)
        {
            // Menu items usually inherit the card's DataContext; the fallback covers menus whose
            // DataContext did not flow through.
            if (fe.DataContext is Explorer.Remote.Client.Models.SavedSessionItem item)
            {
                return item;
            }

            // A ContextMenu lives in its own visual tree, so the card is reached through
            // PlacementTarget instead.
            if (fe.Parent is System.Windows.Controls.ContextMenu contextMenu &&
                contextMenu.PlacementTarget is FrameworkElement placementTarget &&
                placementTarget.DataContext is Explorer.Remote.Client.Models.SavedSessionItem menuItem)
            {
                return menuItem;
            }
        }

        return null;
    }

    private void CardMenuConnect_Click(object sender, RoutedEventArgs e)
    {
        var item = GetItemFromMenu(sender);
        // Each handler silently does nothing if the item or view model is missing.
        if (item != null && DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.ConnectToSessionCommand.Execute(item);
        }
    }

    private void CardMenuConnectWithPassword_Click(object sender, RoutedEventArgs e)
    {
        var item = GetItemFromMenu(sender);
        if (item != null && DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.ConnectWithPasswordCommand.Execute(item);
        }
    }

    private void CardMenuToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        var item = GetItemFromMenu(sender);
        if (item != null && DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.ToggleFavoriteCommand.Execute(item);
        }
    }

    private void CardMenuRename_Click(object sender, RoutedEventArgs e)
    {
        var item = GetItemFromMenu(sender);
        if (item != null && DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.RenameSessionCommand.Execute(item);
        }
    }

    private void CardMenuDelete_Click(object sender, RoutedEventArgs e)
    {
        var item = GetItemFromMenu(sender);
        if (item != null && DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.DeleteSessionCommand.Execute(item);
        }
    }

    private void MenuLicense_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is Explorer.Remote.Client.ViewModels.MainViewModel vm)
        {
            vm.OpenLicenseWindowCommand.Execute(null);
        }
    }

    private void MenuThemeRed_Click(object sender, RoutedEventArgs e)
    {
        Explorer.Remote.Client.Themes.ThemeManager.ApplyTheme(isRedTheme: true);
    }

    private void MenuThemeLight_Click(object sender, RoutedEventArgs e)
    {
        Explorer.Remote.Client.Themes.ThemeManager.ApplyTheme(isRedTheme: false);
    }

    private void MenuSecurity_Click(object sender, RoutedEventArgs e)
    {
        var win = new Explorer.Remote.Client.Views.SecuritySettingsWindow
        {
            Owner = this
        };
        win.ShowDialog();
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        var win = new Explorer.Remote.Client.Views.AboutWindow
        {
            Owner = this
        };
        win.ShowDialog();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is required on .NET Core and later to open a URL in the default
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch { /* Ignore */ }
    }
}
