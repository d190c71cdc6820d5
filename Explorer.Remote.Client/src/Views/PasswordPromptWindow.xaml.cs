using System.Windows;
using System.Windows.Input;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client.Views;

public partial class PasswordPromptWindow : Window
{
    /// <summary>
    /// Stays empty unless Connect succeeds, so callers should read it only when ShowDialog returned
    /// true.
    /// </summary>
    public string EnteredPassword { get; private set; } = string.Empty;
    /// <summary>
    /// IsChecked is nullable; an indeterminate checkbox counts as not remembering.
    /// </summary>
    public bool RememberPassword => ChkRememberPassword.IsChecked == true;

    public PasswordPromptWindow(string targetHostId)
    {
        InitializeComponent();

        TxtPromptMessage.Text = $"Digite a senha de acesso não supervisionado configurada no micro [{targetHostId}] para assumir o controle imediatamente:";
        TxtPassword.Password = string.Empty;

        // Foca o campo automaticamente na abertura
        Loaded += (s, e) => TxtPassword.Focus();
    }

    private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the Connect path so the same empty-password check applies.
            BtnConnect_Click(sender, e);
        }
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only passwords are rejected, yet a non-blank password is stored exactly as
        // typed, including spaces.
        if (string.IsNullOrWhiteSpace(TxtPassword.Password))
        {
            MessageBox.Show("Por favor, digite a senha cadastrada na máquina remota.", "DeskView", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPassword.Focus();
            return;
        }

        EnteredPassword = TxtPassword.Password;
        // Setting DialogResult already closes a modal window, so the following Close is redundant
        // there.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
