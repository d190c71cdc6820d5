using System.Windows;
using System.Windows.Input;

namespace Explorer.Remote.Client.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// UseShellExecute lets the shell pick the default browser; failures to launch are
        /// swallowed so the dialog stays open.
        /// </summary>
        private void LinkWebsite_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.vendor-site.example") { UseShellExecute = true });
            }
            catch { /* Ignore */ }
        }

        /// <summary>
        /// Same shell-open pattern as the website link; a missing handler for the link is ignored.
        /// </summary>
        private void LinkWhatsapp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/5500000000000") { UseShellExecute = true });
            }
            catch { /* Ignore */ }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
