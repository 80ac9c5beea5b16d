/*
 * A modal prompt for one password under the caller's title and subtitle; Password is set only when
 * OK is pressed with a non-empty entry.
 */
using System.Windows;

namespace DestekV2.Konsol;

public partial class PasswordPromptWindow : Window
{
    public string Password { get; private set; } = "";

    public PasswordPromptWindow(string title, string subtitle)
    {
        InitializeComponent();
        Title = title;
        AltBaslikText.Text = subtitle;
        Loaded += (_, _) => SifreBox.Focus();
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        // Only an empty entry is refused; spaces count as a password, and nothing is trimmed.
        if (string.IsNullOrEmpty(SifreBox.Password))
        {
            MessageBox.Show("Şifre girin.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Password = SifreBox.Password;
        DialogResult = true;
    }
}
