/*
 * Runs the sign-in window. On load it fills the address, user code and password from
 * LoginCredentialStore, replacing the address with a fixed HTTPS default unless it passes several
 * checks, then starts a background version check that can show a clickable outdated-version panel.
 * The button and Enter in the password box both call GirisAsync, which validates input, logs in
 * through an ApiClient, saves the credentials and hands the client to a KonsolSession for
 * MainWindow. The _busy flag keeps the two triggers from starting overlapping logins.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DestekV2.Konsol
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True while a login attempt is waiting on the server. GirisAsync returns early while it
        /// is set and clears it in finally.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Keeps the outdated-version message box to at most once for this window, while the panel
        /// itself is updated on every check.
        /// </summary>
        private bool _surumUyariGosterildi;
        /// <summary>
        /// Download address from the last outdated check. It stays null until then, so a click on
        /// the panel falls back to a fixed installer address.
        /// </summary>
        private string? _surumIndirmeUrl;

        public LoginWindow()
        {
            InitializeComponent();
            SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
            Loaded += (_, _) =>
            {
                // The stored address is replaced with the default when it is empty, uses plain
                // http, contains any of the listed host or port fragments, or lacks the expected
                // host name.
                var (url, kod, sifre) = LoginCredentialStore.Load();
                if (string.IsNullOrWhiteSpace(url)
                    || url.Contains("203.0.113.10", StringComparison.OrdinalIgnoreCase)
                    || url.Contains(":5051", StringComparison.OrdinalIgnoreCase)
                    || url.Contains(":274", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || !url.Contains("destek.dalnerex.com", StringComparison.OrdinalIgnoreCase))
                {
                    url = "https://destek.dalnerex.com";
                }

                ApiUrlBox.Text = url;
                KullaniciKoduBox.Text = kod;
                SifreBox.Password = sifre;
                // Focus goes to the code box when no code was stored, otherwise to the password
                // box.
                if (string.IsNullOrWhiteSpace(kod))
                {
                    KullaniciKoduBox.Focus();
                }
                else
                {
                    SifreBox.Focus();
                }
                // Not awaited, so the window stays usable while the check runs. CheckSurumAsync
                // catches its own exceptions.
                CheckSurumAsync();
            };
        }

        private async Task CheckSurumAsync()
        {
            try
            {
                var r = await KonsolAutoUpdate.CheckRemoteAsync();
                SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
                if (r.Outdated && r.Remote != null)
                {
                    _surumIndirmeUrl = r.DownloadUrl;
                    var guncel =
                        $"{r.Remote.Major}.{r.Remote.Minor}.{r.Remote.Build}.{r.Remote.Revision}";
                    SurumUyariText.Text =
                        $"Eski sürüm! Güncel: v{guncel}\nYenilemek için tıklayın.";
                    SurumUyariPanel.Visibility = Visibility.Visible;
                    if (!_surumUyariGosterildi)
                    {
                        _surumUyariGosterildi = true;
                        MessageBox.Show(
                            $"Konsol sürümünüz eski.\n\n" +
                            $"Yüklü: v{KonsolAutoUpdate.DisplayVersion}\n" +
                            $"Güncel: v{guncel}\n\n" +
                            "Programı kapatıp yeniden açın; otomatik güncelleme çalışır.\n" +
                            "Çalışmazsa setup.dalnerex.com adresinden yeni konsolu indirin.",
                            "Sürüm uyarısı",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // The panel is hidden when the remote is current or when no remote version
                    // came back.
                    SurumUyariPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // ağ yoksa sessiz
            }
        }

        private void SurumUyari_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var url = string.IsNullOrWhiteSpace(_surumIndirmeUrl)
                    ? "https://setup.dalnerex.com/SolleTo.exe"
                    : _surumIndirmeUrl;
                // UseShellExecute lets the OS open the URL with its default handler. Any failure
                // to start is shown in a warning box instead of escaping the click handler.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "İndirme", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Giris_Click(object sender, RoutedEventArgs e) => await GirisAsync();

        private async void SifreBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await GirisAsync();
            }
        }

        private async Task GirisAsync()
        {
            if (_busy)
            {
                return;
            }

            // Clears any earlier error first, so the error shown always belongs to this attempt.
            HataPanel.Visibility = Visibility.Collapsed;
            var apiUrl = ApiUrlBox.Text.Trim();
            var kod = KullaniciKoduBox.Text.Trim();
            var sifre = SifreBox.Password;

            // These checks run before _busy is set, so a validation failure never disables the
            // button.
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                ShowError("API adresi zorunludur.");
                return;
            }

            if (string.IsNullOrWhiteSpace(kod) || string.IsNullOrWhiteSpace(sifre))
            {
                ShowError("Kullanıcı kodu ve şifre zorunludur.");
                return;
            }

            _busy = true;
            GirisButton.IsEnabled = false;
            GirisButton.Content = "Bağlanıyor...";

            ApiClient? api = null;
            try
            {
                api = new ApiClient(apiUrl, "<API_KEY>");
                var login = await api.LoginAsync(kod, sifre);
                // A success flag with an empty user id still counts as failure. The server message
                // is shown when present, and the client is disposed because no session will own
                // it.
                if (!login.Ok || login.KullaniciId == Guid.Empty)
                {
                    ShowError(string.IsNullOrWhiteSpace(login.Mesaj) ? "Giriş başarısız." : login.Mesaj);
                    api.Dispose();
                    return;
                }

                // Credentials are saved only after a successful login, so the next load prefills
                // them.
                LoginCredentialStore.Save(apiUrl, kod, sifre);

                // The session takes ownership of api, so this path does not dispose it. IsAdmin is
                // also true when the code is "admin" in any letter case.
                var session = new KonsolSession
                {
                    KullaniciId = login.KullaniciId,
                    AdSoyad = login.AdSoyad,
                    KullaniciKodu = kod,
                    IsAdmin = login.IsAdmin || string.Equals(kod, "admin", StringComparison.OrdinalIgnoreCase),
                    Api = api
                };

                var main = new MainWindow(session);
                Application.Current.MainWindow = main;
                // Önce yeni pencere görünür; sonra giriş kapanır (kapanışta uygulama-genel kapatma tetiklenmesin)
                main.Show();
                Close();
            }
            catch (Exception ex)
            {
                // api is still null if the constructor threw, hence the null-conditional dispose.
                api?.Dispose();
                ShowError("Bağlantı hatası: " + ex.Message);
            }
            finally
            {
                // Runs on every path after the checks, including the early return after a failed
                // login, so the button is always restored.
                _busy = false;
                GirisButton.IsEnabled = true;
                GirisButton.Content = "Giriş yap";
            }
        }

        private void ShowError(string msg)
        {
            HataText.Text = msg;
            HataPanel.Visibility = Visibility.Visible;
        }
    }
}
