/*
 * Edits a session alias in a modal dialog. The box starts with the current alias, which is focused
 * and fully selected once the window loads. Save stores the trimmed text in NewAlias and closes
 * with DialogResult true. Cancel closes with false and leaves NewAlias empty.
 */
using System.Windows;
using System.Windows.Input;

namespace Explorer.Remote.Client.Views
{
    public partial class RenameSessionWindow : Window
    {
        public string NewAlias { get; private set; } = string.Empty;

        public RenameSessionWindow(string currentAlias, string peerId)
        {
            InitializeComponent();
            TxtAlias.Text = currentAlias;
            
            // Focus and selection wait for Loaded so they act on the shown window; typing then
            // replaces the whole old alias.
            this.Loaded += (s, e) =>
            {
                TxtAlias.Focus();
                TxtAlias.SelectAll();
            };
        }

        private void TxtAlias_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter goes through the same save path as the button, so both set NewAlias and
                // DialogResult the same way.
                BtnSave_Click(sender, e);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input trims to an empty alias and still returns true, so callers
            // must handle an empty result.
            NewAlias = TxtAlias.Text.Trim();
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
