/*
 * Asks for a username and password for one imported drive, shown as its letter and path, and
 * returns true only when both are filled in. Callers read Username and take the password with
 * TakePassword.
 */
using System.Windows;
using DorviTia.Models;

namespace DorviTia
{
    public partial class CredentialPromptWindow : Window
    {
        public string Username => UsernameBox.Text.Trim();

        public CredentialPromptWindow(DriveImportEntry entry)
        {
            InitializeComponent();
            DriveDescription.Text = entry.DriveLetter + "  →  " + entry.RemotePath;
        }

        /// <summary>
        /// Empties the box after reading, so later calls return an empty string.
        /// </summary>
        public string TakePassword()
        {
            var password = PasswordBox.Password;
            PasswordBox.Clear();
            return password;
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(PasswordBox.Password))
            {
                MessageBox.Show(this, "Enter a username and password for this drive.", "Credentials required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
