/*
 * Lets the user turn unattended access on or off through the static SecurityManager. The checkbox
 * starts from the current enabled flag and enables or disables the password panel. On save with
 * the box checked, a non-empty password that matches its confirmation goes to SetPassword;
 * unchecked, the enabled flag is set to false. Failed checks show a warning and leave the window
 * open. Clear asks first, then removes the password and resets the fields without closing.
 */
using System.Windows;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client.Views
{
    public partial class SecuritySettingsWindow : Window
    {
        public SecuritySettingsWindow()
        {
            InitializeComponent();
            ChkEnableUnattended.IsChecked = SecurityManager.IsUnattendedAccessEnabled;
        }

        private void ChkEnableUnattended_Changed(object sender, RoutedEventArgs e)
        {
            // The guard covers the handler firing before the panel field is assigned, for example
            // while the XAML is still loading.
            if (PnlPasswordFields != null)
            {
                // IsChecked is nullable, so an indeterminate state counts as unchecked.
                PnlPasswordFields.IsEnabled = ChkEnableUnattended.IsChecked == true;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (ChkEnableUnattended.IsChecked == true)
            {
                var pass = TxtPassword.Password;
                var confirm = TxtPasswordConfirm.Password;

                if (string.IsNullOrEmpty(pass))
                {
                    MessageBox.Show("Por favor, digite uma senha para habilitar o acesso não supervisionado.", "Explorer Remote", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here skips Close, so the user can correct the input in place.
                    return;
                }

                // An ordinal comparison: a mismatch in case or spacing is rejected.
                if (pass != confirm)
                {
                    MessageBox.Show("As senhas digitadas não conferem. Por favor, verifique.", "Explorer Remote", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SecurityManager.SetPassword(pass, true);
                MessageBox.Show("Senha de acesso não supervisionado configurada com sucesso!", "Explorer Remote", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SecurityManager.IsUnattendedAccessEnabled = false;
                MessageBox.Show("Acesso não supervisionado desativado. Conexões de entrada necessitarão de autorização manual.", "Explorer Remote", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            
            // Close is reached only after a successful save or a disable.
            Close();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            if (MessageBox.Show("Deseja realmente remover a senha de acesso?", "Explorer Remote", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SecurityManager.ClearPassword();
                ChkEnableUnattended.IsChecked = false;
                TxtPassword.Password = string.Empty;
                TxtPasswordConfirm.Password = string.Empty;
                MessageBox.Show("Senha removida.", "Explorer Remote", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
