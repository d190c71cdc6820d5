using System;
using System.Windows;
using System.Windows.Media;
using Explorer.Remote.Client.Services;
using Explorer.Remote.Shared.Services;

namespace Explorer.Remote.Client.Views;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow()
    {
        InitializeComponent();
        // Status is read on every load so a key saved or removed elsewhere is reflected.
        Loaded += (s, e) => RefreshStatus();
    }

    private void RefreshStatus()
    {
        var result = LicenseManager.GetValidationResult();

        TxtStatus.Text = result.StatusMessage;

        if (result.IsPro)
        {
            // Green marks an active Pro licence; amber is used for the free state.
            TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")!);
            BtnRemove.Visibility = Visibility.Visible;
            
            // Preenche o campo com a chave atual formatada para facilitar troca
            TxtLicenseKey.Text = LicenseManager.GetCurrentLicenseKey();
        }
        else
        {
            TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")!);
            BtnRemove.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so pasted keys with surrounding whitespace or newlines are accepted.
        var keyText = TxtLicenseKey.Text?.Trim() ?? string.Empty;
        
        if (string.IsNullOrWhiteSpace(keyText))
        {
            TxtMessage.Text = "Por favor, cole a chave de licença gerada pelo iGestão.";
            TxtMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")!);
            return;
        }

        // Only the manager validates the key; its message is shown for both success and failure.
        bool success = LicenseManager.SaveLicenseKey(keyText, out string message);
        
        TxtMessage.Text = message;
        TxtMessage.Foreground = success 
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")!)
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")!);

        if (success)
        {
            RefreshStatus();
            // Setting DialogResult closes the window, so this path only works when it was opened
            // with ShowDialog.
            DialogResult = true;
        }
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Deseja realmente remover a chave de licença atual deste computador? O DeskView voltará ao modo gratuito.", 
            "DeskView — Remover Licença", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            LicenseManager.RemoveLicense();
            // The field is cleared because RefreshStatus only fills it in the Pro branch and would
            // otherwise leave the old key visible.
            TxtLicenseKey.Text = string.Empty;
            TxtMessage.Text = "Licença removida. O aplicativo está operando em modo Gratuito.";
            TxtMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")!);
            RefreshStatus();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
