/*
 * A modal dialog that collects a new user's code, full name and password; the caller reads Kodu,
 * AdSoyad and Sifre once DialogResult is true.
 */
using System.Windows;

namespace DestekV2.Konsol;

public partial class KullaniciEkleWindow : Window
{
    public string Kodu { get; private set; } = "";
    public string AdSoyad { get; private set; } = "";
    public string Sifre { get; private set; } = "";

    public KullaniciEkleWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => KoduBox.Focus();
    }

    private void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        // All three fields must be non-blank, so a password of only spaces is refused.
        if (string.IsNullOrWhiteSpace(KoduBox.Text) || string.IsNullOrWhiteSpace(AdSoyadBox.Text) ||
            string.IsNullOrWhiteSpace(SifreBox.Password))
        {
            MessageBox.Show("Kod, ad soyad ve şifre zorunludur.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The code and name are trimmed, but the password is kept exactly as typed.
        Kodu = KoduBox.Text.Trim();
        AdSoyad = AdSoyadBox.Text.Trim();
        Sifre = SifreBox.Password;
        DialogResult = true;
    }
}
