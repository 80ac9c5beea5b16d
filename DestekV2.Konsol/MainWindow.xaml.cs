/*
 * Hosts the console's main window: a support desk of service devices and pending talep rows, a
 * report page of past oturum records with local filters and PDF export, and a user page for
 * admins. On load it starts the version check, the team agent host, a first refresh, the notify
 * hub and an 8-second poll timer, in that order. The refresh, poll and hub paths all feed
 * ApplyTalepler, which shares _knownTalepIds so each talep raises at most one popup. Remote and
 * presentation windows record their oturum ids in _acikOturumIds while open, so the report refresh
 * does not close sessions that are still in use.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using DestekV2.Konsol.Services;
using DestekV2.Shared.Models;
using Microsoft.Win32;

namespace DestekV2.Konsol;

public partial class MainWindow : Window
{
    private readonly KonsolSession _session;
    /// <summary>
    /// Stays false while the user combo is being refilled, so its SelectionChanged and the filter
    /// controls do nothing until the report state is consistent.
    /// </summary>
    private bool _raporFilterReady;
    /// <summary>
    /// Created in StartNotifyHubAsync; it stays null if setup throws before the assignment, which
    /// is why Closed checks it.
    /// </summary>
    private HubClient? _notifyHub;
    /// <summary>
    /// Every TalepId already seen by this window, from any path; HashSet.Add returning true is the
    /// test for "new", so an id never notifies twice.
    /// </summary>
    private readonly HashSet<Guid> _knownTalepIds = new();
    /// <summary>
    /// Oturum ids of remote or presentation windows currently open from this console;
    /// RaporYenileAsync skips these when it auto-closes open sessions.
    /// </summary>
    private readonly HashSet<Guid> _acikOturumIds = new();
    private KonsolAgentHost? _agentHost;
    private System.Windows.Threading.DispatcherTimer? _pollTimer;
    /// <summary>
    /// False until the first talep load has run, so the talep rows present at startup are recorded
    /// silently instead of each raising a popup.
    /// </summary>
    private bool _seededTalepler;
    /// <summary>
    /// Set for the duration of NotifyYeniTalep, so a nested call that arrives while it runs returns
    /// at once.
    /// </summary>
    private bool _talepNotifyBusy;
    /// <summary>
    /// Makes the outdated-version message box appear at most once per window instance, while the
    /// side panel still updates on each check.
    /// </summary>
    private bool _surumUyariGosterildi;
    private string? _surumIndirmeUrl;
    /// <summary>
    /// Unfiltered rows from the last server fetch; ApplyRaporFilters derives the grid from this
    /// without another request.
    /// </summary>
    private List<OturumRaporDto> _raporHam = new();
    /// <summary>
    /// The normalized report range from the last fetch, with From never after To; it is also used
    /// in the PDF file name and header.
    /// </summary>
    private DateTime _raporFrom = DateTime.Today;
    private DateTime _raporTo = DateTime.Today;
    private TrayIconService? _tray;

    public MainWindow(KonsolSession session)
    {
        // The session is kept for the whole window life; its Api is disposed only when the window
        // closes.
        _session = session;
        InitializeComponent();
        KullaniciText.Text = session.AdSoyad;
        Title = "Taş Yazılım Destek Konsol — " + session.AdSoyad;
        SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
        // The admin-only controls are hidden with Collapsed rather than disabled, so non-admins do
        // not see them at all.
        KullaniciYeniBtn.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        KullaniciAktifCol.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        KullaniciAdminCol.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        UpdateTemaButton();
        _tray = new TrayIconService(this);
        // Order matters here: the first YenileAsync seeds _knownTalepIds before the hub or the
        // timer can report talep rows. The version check is fire-and-forget so a slow update
        // server does not delay the rest.
        Loaded += async (_, _) =>
        {
            _ = CheckSurumAsync();
            await StartKonsolAgentAsync();
            await YenileAsync();
            await StartNotifyHubAsync();
            _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // Each tick awaits a full poll, but DispatcherTimer does not wait for it, so a slow
            // network can leave polls overlapping.
            _pollTimer.Tick += async (_, _) => await AutoYenileAsync();
            _pollTimer.Start();
        };
        // Shutdown runs in this order: stop polling, remove the tray icon, dispose the agent host
        // and the hub, and finally the Api client. Each try/catch keeps one failing step from
        // skipping the ones after it.
        Closed += async (_, _) =>
        {
            try { _pollTimer?.Stop(); } catch { /* ignore */ }
            try { _tray?.Dispose(); } catch { /* ignore */ }
            _tray = null;
            if (_agentHost is not null) await _agentHost.DisposeAsync();
            if (_notifyHub is not null) await _notifyHub.DisposeAsync();
            _session.Api.Dispose();
        };
    }

    /// <summary>
    /// Brings the window back from the tray or from a minimized state and forces it to the
    /// foreground, for example before a connection-accept dialog.
    /// </summary>
    public void RestoreFromTray()
    {
        try { _tray?.ShowMainWindow(); } catch { /* ignore */ }
        try
        {
            ShowInTaskbar = true;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            // Setting Topmost true and then false raises the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Activate();
            Focus();
            // EnsureHandle creates the native handle if the window has never been shown, so
            // ForceForeground always gets a valid HWND.
            App.ForceForeground(new WindowInteropHelper(this).EnsureHandle());
            Topmost = false;
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Shared Checked handler of the three nav toggles; the checked one decides which panel is
    /// visible and the page title.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The handler can run while XAML is still loading, before these named elements are
        // assigned, so it returns until all three panels exist.
        if (AnaPanel is null || KullaniciPanel is null || RaporPanel is null) return;

        var ana = NavAna.IsChecked == true;
        var rapor = NavRapor.IsChecked == true;
        var kullanici = NavKullanici.IsChecked == true;

        AnaPanel.Visibility = ana ? Visibility.Visible : Visibility.Collapsed;
        RaporPanel.Visibility = rapor ? Visibility.Visible : Visibility.Collapsed;
        KullaniciPanel.Visibility = kullanici ? Visibility.Visible : Visibility.Collapsed;
        SayfaBaslik.Text = ana ? "Destek masası" : rapor ? "Raporlar" : "Kullanıcılar";

        if (rapor)
        {
            // Empty pickers default to today, so the first report fetch covers a single day.
            if (RaporBaslangicPicker.SelectedDate is null)
                RaporBaslangicPicker.SelectedDate = DateTime.Today;
            if (RaporBitisPicker.SelectedDate is null)
                RaporBitisPicker.SelectedDate = DateTime.Today;
            // The admin columns and the user filter must be set up before the fetch, because
            // GetRaporKullaniciFiltre reads the user combo.
            SetupRaporAdminUi();
            _ = RaporYenileAsync();
        }

        if (kullanici)
            _ = KullaniciYenileAsync();
    }

    private void Tema_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Toggle();
        UpdateTemaButton();
    }

    /// <summary>
    /// The button label names the theme the click will switch to, not the current one.
    /// </summary>
    private void UpdateTemaButton() => TemaBtn.Content = ThemeManager.IsLight ? "Koyu görünüm" : "Açık görünüm";

    /// <summary>
    /// Asks KonsolAutoUpdate whether a newer build exists and, if so, shows the warning panel and a
    /// one-time message box. Any failure is swallowed because the console works without this check.
    /// </summary>
    private async Task CheckSurumAsync()
    {
        try
        {
            var result = await KonsolAutoUpdate.CheckRemoteAsync();
            SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;

            // A check with no remote version counts as up to date and hides the panel.
            if (!result.Outdated || result.Remote is null)
            {
                SurumUyariPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The download URL is stored for SurumUyari_Click; it may be empty, and then that
            // handler uses its built-in default.
            _surumIndirmeUrl = result.DownloadUrl;
            var remoteText =
                $"{result.Remote.Major}.{result.Remote.Minor}.{result.Remote.Build}.{result.Remote.Revision}";
            SurumUyariText.Text = "Eski sürüm! Güncel: v" + remoteText + "\nYenilemek için tıklayın.";
            SurumUyariPanel.Visibility = Visibility.Visible;

            if (_surumUyariGosterildi) return;
            _surumUyariGosterildi = true;

            MessageBox.Show(
                "Konsol sürümünüz eski.\n\n" +
                $"Yüklü: v{KonsolAutoUpdate.DisplayVersion}\n" +
                $"Güncel: v{remoteText}\n\n" +
                "Programı kapatıp yeniden açın; otomatik güncelleme çalışır.\n" +
                "Çalışmazsa setup.destek.example adresinden yeni konsolu indirin.",
                "Sürüm uyarısı",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
            // Sürüm denetimi kritik değil; sessizce geç.
        }
    }

    /// <summary>
    /// Opens the stored download URL through the shell, so the default handler for the link starts;
    /// launch errors are shown instead of thrown.
    /// </summary>
    private void SurumUyari_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var url = string.IsNullOrWhiteSpace(_surumIndirmeUrl)
                ? "https://setup.destek.example/SolleTo.exe"
                : _surumIndirmeUrl;
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "İndirme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Yenile_Click(object sender, RoutedEventArgs e) => await YenileAsync();

    /// <summary>
    /// Manual and event-driven refresh: loads devices and talep rows, updates the summary, and also
    /// reloads the user and report pages if they are visible. Unlike AutoYenileAsync it shows
    /// errors in a message box.
    /// </summary>
    private async Task YenileAsync()
    {
        try
        {
            DurumText.Text = "Yenileniyor...";
            var cihazlar = await _session.Api.GetServisCihazlarAsync();
            ServisGrid.ItemsSource = cihazlar;
            var talepler = await _session.Api.GetBekleyenTaleplerAsync();
            // notifyNew follows _seededTalepler, so the very first load only records ids and later
            // loads pop up the ids not seen before.
            ApplyTalepler(talepler, notifyNew: _seededTalepler);
            _seededTalepler = true;
            var onlineCount = cihazlar.Count(c => c.Online);
            // Summary example: 3 of 5 devices with Online set and 2 talep rows gives "3/5 ... 2
            // ...".
            OzetText.Text = $"{onlineCount}/{cihazlar.Count} çevrimiçi · {talepler.Count} talep";
            DurumText.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";
            if (KullaniciPanel.Visibility == Visibility.Visible)
                await KullaniciYenileAsync();
            if (RaporPanel.Visibility == Visibility.Visible)
                await RaporYenileAsync();
        }
        catch (Exception ex)
        {
            DurumText.Text = "Yenileme hatası";
            MessageBox.Show(ex.Message, "Yenileme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RaporListele_Click(object sender, RoutedEventArgs e) => await RaporYenileAsync();

    /// <summary>DataGrid satır butonlarında Tag + DataContext yedeği.</summary>
    private static OturumRaporDto? ResolveRapor(object sender)
    {
        if (sender is not FrameworkElement fe) return null;
        if (fe.Tag is OturumRaporDto fromTag) return fromTag;
        if (fe.DataContext is OturumRaporDto fromCtx) return fromCtx;
        return null;
    }

    /// <summary>
    /// PreviewMouseDown with Handled set keeps the DataGrid from changing selection or starting an
    /// edit when the row button is pressed. This handler reconnects by starting a new oturum for
    /// the row's device with no talep id.
    /// </summary>
    private async void RaporBaglan_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var row = ResolveRapor(sender);
        if (row is null || row.CihazId == Guid.Empty)
        {
            MessageBox.Show("Bu satırdan cihaza bağlanılamıyor.", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            DurumText.Text = "Yeniden bağlanılıyor...";
            var r = await _session.Api.StartOturumAsync(_session.KullaniciId, null, row.CihazId);
            // A usable result needs Ok and a non-blank AgentToken; a null result falls back to a
            // generic message.
            if (r is null || !r.Ok || string.IsNullOrWhiteSpace(r.AgentToken))
            {
                MessageBox.Show(r?.Mesaj ?? "Oturum başlatılamadı. Müşteri uygulaması açık mı?", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Warning);
                DurumText.Text = "Yeniden bağlanılamadı";
                return;
            }

            // The new oturum id goes to OpenRemote, so it is tracked in _acikOturumIds and is not
            // auto-closed by the next report refresh.
            OpenRemote(r.AgentToken, row.FirmaAdi, row.PcAdi, r.OturumId);
            DurumText.Text = "Bağlandı: " + row.PcAdi;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Raporlar", MessageBoxButton.OK, MessageBoxImage.Error);
            DurumText.Text = "Yeniden bağlanma hatası";
        }
    }

    /// <summary>
    /// Reassigns the firm of the device behind a report row through its BaglantiKodu, then
    /// refetches the report so the row shows the new name.
    /// </summary>
    private async void RaporFirma_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var row = ResolveRapor(sender);
        if (row is null || string.IsNullOrWhiteSpace(row.BaglantiKodu))
        {
            MessageBox.Show("Bu kayıtta bağlantı kodu yok; firma değiştirilemez.", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The label is "FirmaAdi · PcAdi", or just FirmaAdi when PcAdi is blank; the same pattern
        // is used for other dialogs.
        var kim = string.IsNullOrWhiteSpace(row.PcAdi) ? row.FirmaAdi : $"{row.FirmaAdi} · {row.PcAdi}";
        var firmaSec = new FirmaSecWindow(_session.Api, $"{kim} için yeni firma seçin") { Owner = this };
        if (firmaSec.ShowDialog() != true || firmaSec.SecilenFirma is null)
            return;

        try
        {
            await _session.Api.FirmaAtaAsync(row.BaglantiKodu!, firmaSec.SecilenFirma.CariKod, firmaSec.SecilenFirma.FirmaAdi);
            DurumText.Text = "Firma güncellendi: " + firmaSec.SecilenFirma.FirmaAdi;
            await RaporYenileAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Firma değiştir", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Admin-only correction of an oturum end time; the check runs before the row is resolved, so
    /// non-admins never see the dialog.
    /// </summary>
    private async void RaporBitisDuzelt_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_session.IsAdmin)
        {
            MessageBox.Show("Bitiş düzeltme yalnız yetkili kullanıcılar içindir.", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var row = ResolveRapor(sender);
        if (row is null || row.OturumId == Guid.Empty)
        {
            MessageBox.Show("Oturum kaydı bulunamadı.", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var kim = string.IsNullOrWhiteSpace(row.PcAdi) ? row.FirmaAdi : $"{row.FirmaAdi} · {row.PcAdi}";
        // The dialog gets the row's start and current end so it can offer them as the starting
        // values.
        var dlg = new BitisDuzeltWindow(row.Baslangic, row.Bitis, $"{kim} — bitiş tarihini düzeltin") { Owner = this };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            await _session.Api.GuncelleOturumBitisAsync(row.OturumId, dlg.SecilenBitis);
            DurumText.Text = $"Bitiş güncellendi: {dlg.SecilenBitis:dd.MM.yyyy HH:mm}";
            await RaporYenileAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bitiş düzelt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Text and status filters only narrow the cached rows, so no server call is made.
    /// </summary>
    private void RaporFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_raporFilterReady) return;
        ApplyRaporFilters();
    }

    /// <summary>
    /// The user filter is a server-side query parameter, so changing it refetches instead of
    /// filtering locally.
    /// </summary>
    private void RaporKullaniciFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_raporFilterReady) return;
        _ = RaporYenileAsync();
    }

    /// <summary>
    /// Shows the user filter and the user, score, comment and end-correction columns only to
    /// admins; only admins fill the user list.
    /// </summary>
    private void SetupRaporAdminUi()
    {
        var admin = _session.IsAdmin;
        RaporKullaniciPanel.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporKullaniciCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporPuanCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporYorumCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporBitisDuzeltCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        if (admin)
            _ = RaporKullaniciListesiniDoldurAsync();
    }

    /// <summary>
    /// Rebuilds the user combo while keeping the previous selection. _raporFilterReady is false
    /// while items are cleared and added, so SelectionChanged does not start a fetch for each
    /// change.
    /// </summary>
    private async Task RaporKullaniciListesiniDoldurAsync()
    {
        try
        {
            // The old selection is read before the await and before the combo is cleared,
            // otherwise it would be lost.
            Guid? onceki = GetRaporKullaniciFiltre();
            var kullanicilar = await _session.Api.GetKullanicilarAsync();
            _raporFilterReady = false;
            RaporKullaniciFilter.Items.Clear();
            // The "all" item has a null Tag, which GetRaporKullaniciFiltre turns into a null
            // filter.
            RaporKullaniciFilter.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Tümü", Tag = null });
            foreach (var k in kullanicilar.OrderBy(x => x.AdSoyad))
            {
                var item = new System.Windows.Controls.ComboBoxItem
                {
                    Content = string.IsNullOrWhiteSpace(k.AdSoyad) ? k.Kodu : $"{k.AdSoyad} ({k.Kodu})",
                    Tag = k.Id
                };
                RaporKullaniciFilter.Items.Add(item);
            }

            System.Windows.Controls.ComboBoxItem? sec = null;
            foreach (System.Windows.Controls.ComboBoxItem item in RaporKullaniciFilter.Items)
            {
                // Equals also matches null to null, so a previous "all" selection picks the first
                // item again; a user who is gone falls back to that item too.
                if (Equals(item.Tag, onceki))
                {
                    sec = item;
                    break;
                }
            }

            RaporKullaniciFilter.SelectedItem = sec ?? RaporKullaniciFilter.Items[0];
            _raporFilterReady = true;
        }
        catch
        {
            // Even on failure the flag is restored, or every later filter change would be ignored.
            _raporFilterReady = true;
        }
    }

    /// <summary>
    /// Non-admins are always limited to their own id; for admins the selected item's Guid Tag is
    /// returned, and null means all users.
    /// </summary>
    private Guid? GetRaporKullaniciFiltre()
    {
        if (!_session.IsAdmin)
            return _session.KullaniciId;
        if (RaporKullaniciFilter.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: Guid id })
            return id;
        return null;
    }

    /// <summary>
    /// Normalizes the date range, fetches the report, auto-closes this user's orphaned open oturum
    /// rows, and then applies the local filters.
    /// </summary>
    private async Task RaporYenileAsync()
    {
        try
        {
            // Only the date part is kept. If the range is reversed, for example from the 10th to
            // the 5th, the swap makes it the 5th to the 10th.
            _raporFrom = (RaporBaslangicPicker.SelectedDate ?? DateTime.Today).Date;
            _raporTo = (RaporBitisPicker.SelectedDate ?? DateTime.Today).Date;
            if (_raporTo < _raporFrom)
                (_raporFrom, _raporTo) = (_raporTo, _raporFrom);

            var filtreKullanici = GetRaporKullaniciFiltre();
            // tumu is true only for an admin with "all" selected; then no user id is sent and the
            // server is asked for every user.
            var tumu = _session.IsAdmin && filtreKullanici is null;
            _raporHam = await _session.Api.GetOturumRaporAsync(
                tumu ? null : filtreKullanici ?? _session.KullaniciId,
                _raporFrom,
                _raporTo,
                tumu);
            // An orphan is a row with no end, a real id, owned by this console user and not open
            // in a window here; such rows are treated as left over from a lost connection.
            var acik = _raporHam.Where(x => !x.Bitis.HasValue && x.OturumId != Guid.Empty && x.DestekKullaniciId == _session.KullaniciId && !_acikOturumIds.Contains(x.OturumId)).ToList();
            if (acik.Count > 0)
            {
                foreach (var x in acik)
                {
                    // Each close is tried on its own, so one failure does not stop the rest, and
                    // the report is refetched once afterwards so the new end times show.
                    try { await _session.Api.BitirOturumAsync(x.OturumId); } catch { /* ignore */ }
                }
                _raporHam = await _session.Api.GetOturumRaporAsync(
                    tumu ? null : filtreKullanici ?? _session.KullaniciId,
                    _raporFrom,
                    _raporTo,
                    tumu);
            }
            // The first successful fetch also enables the filter handlers, including for
            // non-admins whose combo is never filled.
            _raporFilterReady = true;
            ApplyRaporFilters();
            DurumText.Text = $"Rapor: {_raporFrom:dd.MM.yyyy} – {_raporTo:dd.MM.yyyy}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Raporlar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds the grid from _raporHam: the search text matches FirmaAdi, PcAdi or KullaniciAdi as a
    /// case-insensitive substring, and the status combo's string Tag matches Durum exactly,
    /// ignoring case. An empty status Tag means no status filter.
    /// </summary>
    private void ApplyRaporFilters()
    {
        IEnumerable<OturumRaporDto> q = _raporHam;
        var ara = RaporFirmaFilter.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(ara))
        {
            q = q.Where(x =>
                x.FirmaAdi.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                x.PcAdi.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                x.KullaniciAdi.Contains(ara, StringComparison.OrdinalIgnoreCase));
        }

        if (RaporDurumFilter.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string durum })
        {
            if (!string.IsNullOrWhiteSpace(durum))
                q = q.Where(x => string.Equals(x.Durum, durum, StringComparison.OrdinalIgnoreCase));
        }

        var liste = q.ToList();
        RaporGrid.ItemsSource = liste;
        // The summary line is computed from the filtered list, so it always agrees with what the
        // grid shows.
        RaporOzetText.Text = RaporPdfExporter.Ozet(liste, _session.IsAdmin);
    }

    private void RaporPdf_Click(object sender, RoutedEventArgs e)
    {
        // Exports what the grid shows, with filters applied; if the grid source is not a row list,
        // the unfiltered cache is used.
        var liste = (RaporGrid.ItemsSource as IEnumerable<OturumRaporDto>)?.ToList() ?? _raporHam;
        if (liste.Count == 0)
        {
            MessageBox.Show("Kaydedilecek rapor satırı yok. Önce Listele ile veri getirin.", "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Raporu PDF olarak kaydet",
            Filter = "PDF dosyası (*.pdf)|*.pdf",
            FileName = $"DestekRapor_{_raporFrom:yyyyMMdd}_{_raporTo:yyyyMMdd}.pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            RaporPdfExporter.Kaydet(dialog.FileName, liste, _raporFrom, _raporTo, _session.AdSoyad, _session.IsAdmin);
            DurumText.Text = "PDF kaydedildi: " + dialog.FileName;
            MessageBox.Show("PDF kaydedildi.", "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Timer path: the same device and talep load as YenileAsync, but errors are swallowed and the
    /// report page is not refetched, so an open report keeps its filters and is not reloaded every
    /// 8 seconds.
    /// </summary>
    private async Task AutoYenileAsync()
    {
        try
        {
            var cihazlar = await _session.Api.GetServisCihazlarAsync();
            ServisGrid.ItemsSource = cihazlar;
            var talepler = await _session.Api.GetBekleyenTaleplerAsync();
            ApplyTalepler(talepler, notifyNew: _seededTalepler);
            _seededTalepler = true;
            var onlineCount = cihazlar.Count(c => c.Online);
            OzetText.Text = $"{onlineCount}/{cihazlar.Count} çevrimiçi · {talepler.Count} talep";
            DurumText.Text = $"Oto yenileme: {DateTime.Now:HH:mm:ss}";
            if (KullaniciPanel.Visibility == Visibility.Visible)
                await KullaniciYenileAsync();
        }
        catch
        {
            // Ağ anlık hatalarını kullanıcıya sürekli göstermeyelim.
        }
    }

    /// <summary>
    /// Shows only the talep rows TalepBanaMi accepts and records their ids; rows with an empty
    /// TalepId are shown but never notify, since they cannot be tracked.
    /// </summary>
    private void ApplyTalepler(IReadOnlyList<TalepDto> talepler, bool notifyNew)
    {
        var liste = talepler.Where(TalepBanaMi).ToList();
        TalepGrid.ItemsSource = liste;
        foreach (var t in liste)
        {
            if (t.TalepId == Guid.Empty) continue;
            var yeni = _knownTalepIds.Add(t.TalepId);
            if (yeni && notifyNew)
                NotifyYeniTalep(t);
        }
    }

    /// <summary>Hedefsiz herkese açık talepler herkese; hedefli olanlar sadece atananda.</summary>
    private bool TalepBanaMi(TalepDto t)
    {
        // No target, or an empty Guid as target, means the talep is open to everyone; otherwise
        // only the targeted console user gets it.
        if (t.HedefKullaniciId is not { } hedef || hedef == Guid.Empty)
            return true;
        return hedef == _session.KullaniciId;
    }

    /// <summary>
    /// Alerts about one new talep with the status text, a system sound and a non-modal popup.
    /// TalepBanaMi is checked again because the hub path calls this without the grid filter.
    /// </summary>
    private void NotifyYeniTalep(TalepDto t)
    {
        if (_talepNotifyBusy) return;
        if (!TalepBanaMi(t)) return;
        _talepNotifyBusy = true;
        try
        {
            var name = string.IsNullOrWhiteSpace(t.FirmaAdi) ? t.PcAdi : $"{t.FirmaAdi} · {t.PcAdi}";
            DurumText.Text = "Yeni talep: " + name;
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { /* ignore */ }
            Activate();
            var w = new TalepNotifyWindow(name, string.IsNullOrWhiteSpace(t.Notu) ? null : t.Notu)
            {
                Secildi = sunum => _ = Dispatcher.BeginInvoke(() => OpenTalepAsync(t, sunum))
            };
            w.Show();
        }
        finally
        {
            _talepNotifyBusy = false;
        }
    }

    /// <summary>
    /// Connects the push channel that announces new talep rows; a failure is only logged, and the
    /// 8-second poll still finds new rows.
    /// </summary>
    private async Task StartNotifyHubAsync()
    {
        try
        {
            _notifyHub = new HubClient();
            // Hub events are marshalled to the UI thread. The id is added here before the refresh,
            // so the following ApplyTalepler sees it as known and does not show a second popup.
            _notifyHub.TalepYeni += t => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (t.TalepId != Guid.Empty && _knownTalepIds.Add(t.TalepId))
                    NotifyYeniTalep(t);
                _ = YenileAsync();
            }));
            await _notifyHub.ConnectAsync(_session.Api.ApiUrl);
            await _notifyHub.RegisterDestekciAsync(_session.KullaniciId);
            DurumText.Text = "Talep bildirimleri açık";
        }
        catch (Exception ex)
        {
            Services.SessionLog.Warn("Notify hub: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the server for an agent token for this console user and starts KonsolAgentHost with it,
    /// so teammates can connect to this machine; incoming requests are confirmed through
    /// PromptEkipAccept.
    /// </summary>
    private async Task StartKonsolAgentAsync()
    {
        try
        {
            var hazirla = await _session.Api.KullaniciAgentHazirlaAsync(_session.KullaniciId);
            if (!hazirla.Ok || string.IsNullOrWhiteSpace(hazirla.AgentToken))
            {
                Services.SessionLog.Warn("Ekip agent: " + hazirla.Mesaj);
                return;
            }

            _agentHost = new KonsolAgentHost(_session.Api.ApiUrl, _session.Api.ApiKey, hazirla.AgentToken, PromptEkipAccept);
            _agentHost.Start();
            DurumText.Text = "Ekip bağlantısı hazır";
        }
        catch (Exception ex)
        {
            Services.SessionLog.Warn("Ekip agent: " + ex.Message);
        }
    }

    /// <summary>
    /// Callback that returns the user's answer synchronously: Dispatcher.Invoke runs the modal
    /// accept dialog on the UI thread and blocks the caller until it closes. Only an OK close with
    /// Accepted set counts as yes.
    /// </summary>
    private bool PromptEkipAccept(string mesaj)
    {
        var accepted = false;
        Dispatcher.Invoke(() =>
        {
            try { RestoreFromTray(); } catch { /* ignore */ }
            var dlg = new ConnectionAcceptWindow(mesaj) { Owner = this, Topmost = true };
            accepted = dlg.ShowDialog() == true && dlg.Accepted;
        });
        return accepted;
    }

    /// <summary>
    /// Lists only active users, online ones first and then by name; the grid's connect button
    /// relies on Online and AgentToken from this data.
    /// </summary>
    private async Task KullaniciYenileAsync()
    {
        try
        {
            var kullanicilar = await _session.Api.GetKullanicilarAsync();
            KullaniciGrid.ItemsSource = kullanicilar
                .Where(k => k.Aktif)
                .OrderByDescending(k => k.Online)
                .ThenBy(k => k.AdSoyad)
                .ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void KullaniciBaglan_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Resolves the user from Tag, then DataContext, then the grid selection, so both the row
        // button and a selected row work.
        var k = (sender as FrameworkElement)?.Tag as KullaniciDto
            ?? (sender as FrameworkElement)?.DataContext as KullaniciDto
            ?? KullaniciGrid.SelectedItem as KullaniciDto;
        if (k is null) return;
        _ = KullaniciBaglanAsync(k);
    }

    /// <summary>
    /// Client-side admin check; unlike the connect handler it does not fall back to the grid
    /// selection, so only the pressed row is changed.
    /// </summary>
    private void KullaniciAdmin_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_session.IsAdmin) return;
        var k = (sender as FrameworkElement)?.Tag as KullaniciDto
            ?? (sender as FrameworkElement)?.DataContext as KullaniciDto;
        if (k is null) return;
        _ = KullaniciAdminToggleAsync(k);
    }

    private async Task KullaniciAdminToggleAsync(KullaniciDto hedef)
    {
        // Only removing one's own admin right is blocked; the confirmation text and the new value
        // come from the flag being inverted.
        if (hedef.Id == _session.KullaniciId && hedef.IsAdmin)
        {
            MessageBox.Show("Kendi yönetici yetkinizi kaldıramazsınız.", "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var yeni = !hedef.IsAdmin;
        var soru = yeni
            ? $"{hedef.AdSoyad} kullanıcısını yönetici yapmak istiyor musunuz?"
            : $"{hedef.AdSoyad} kullanıcısının yönetici yetkisini kaldırmak istiyor musunuz?";
        if (MessageBox.Show(soru, "Yönetici", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await _session.Api.KullaniciAdminSetAsync(hedef.Id, yeni);
            await KullaniciYenileAsync();
            DurumText.Text = yeni ? $"{hedef.AdSoyad} artık yönetici" : $"{hedef.AdSoyad} yönetici değil";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Yönetici", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Connects to a teammate's console through the agent token the user list reports; no oturum id
    /// is passed, so these sessions are not tracked for reports.
    /// </summary>
    private async Task KullaniciBaglanAsync(KullaniciDto hedef)
    {
        if (hedef.Id == _session.KullaniciId)
        {
            MessageBox.Show("Kendinize bağlanamazsınız.", "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!hedef.Online || string.IsNullOrWhiteSpace(hedef.AgentToken))
        {
            MessageBox.Show(
                $"{hedef.AdSoyad} şu an çevrimdışı. Karşı tarafın Destek Konsol'u açık olmalı.",
                "Kullanıcılar",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            DurumText.Text = "Bağlanıyor: " + hedef.AdSoyad + "...";
            // requesterName tells the other side who is connecting, which its accept prompt can
            // show.
            OpenRemote(hedef.AgentToken, hedef.AdSoyad, "Ekip", requesterName: _session.AdSoyad);
            DurumText.Text = "Bağlantı isteği: " + hedef.AdSoyad;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Creates a console user through the server; the server's Ok and Mesaj decide success, and the
    /// list reloads only on success.
    /// </summary>
    private async void KullaniciYeni_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsAdmin)
        {
            MessageBox.Show("Sadece admin kullanıcı ekleyebilir.", "Kullanıcılar");
            return;
        }

        var dlg = new KullaniciEkleWindow { Owner = this };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var r = await _session.Api.KullaniciOlusturAsync(dlg.Kodu, dlg.AdSoyad, dlg.Sifre);
            if (!r.Ok)
            {
                MessageBox.Show(r.Mesaj, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await KullaniciYenileAsync();
            DurumText.Text = "Kullanıcı eklendi: " + dlg.Kodu;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Double-clicking a device row takes the same password-prompt path as the row button.
    /// </summary>
    private void ServisGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ServisGrid.SelectedItem is not CihazDto c) return;
        _ = ServisBaglanWithPromptAsync(c);
    }

    private void ServisGridBaglan_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var cihaz = ResolveCihaz(sender) ?? ServisGrid.SelectedItem as CihazDto;
        if (cihaz is null) return;
        _ = ServisBaglanWithPromptAsync(cihaz);
    }

    private static CihazDto? ResolveCihaz(object sender)
    {
        if (sender is not FrameworkElement fe) return null;
        if (fe.Tag is CihazDto fromTag) return fromTag;
        if (fe.DataContext is CihazDto fromCtx) return fromCtx;
        return null;
    }

    /// <summary>
    /// A device without BaglantiKodu cannot be reached this way. Otherwise the row is selected, so
    /// the user sees which device the prompt is for, and the password is asked for before
    /// connecting.
    /// </summary>
    private async Task ServisBaglanWithPromptAsync(CihazDto cihaz)
    {
        if (string.IsNullOrWhiteSpace(cihaz.BaglantiKodu))
        {
            MessageBox.Show("Bu cihazda bağlantı kodu yok.", "Servis bağlantı", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ServisGrid.SelectedItem = cihaz;
        var prompt = new PasswordPromptWindow("Bağlantı şifresi", $"{cihaz.FirmaAdi} · {cihaz.PcAdi}") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        await ServisBaglanAsync(cihaz.BaglantiKodu, prompt.Password, cihaz);
    }

    /// <summary>
    /// Validates the trimmed code and the password, then asks the server to open a service session;
    /// the returned token and oturum id open a tracked RemoteWindow.
    /// </summary>
    private async Task ServisBaglanAsync(string kod, string sifre, CihazDto cihaz)
    {
        kod = kod.Trim();
        if (string.IsNullOrWhiteSpace(kod) || string.IsNullOrWhiteSpace(sifre))
        {
            MessageBox.Show("Bağlantı kodu ve şifre girin.", "Servis bağlantı", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            DurumText.Text = "Bağlanıyor...";
            var r = await _session.Api.ServisBaglanAsync(kod, sifre, _session.KullaniciId);
            if (!r.Ok || string.IsNullOrWhiteSpace(r.AgentToken))
            {
                MessageBox.Show(string.IsNullOrWhiteSpace(r.Mesaj) ? "Bağlantı reddedildi." : r.Mesaj, "Servis bağlantı", MessageBoxButton.OK, MessageBoxImage.Warning);
                DurumText.Text = "Servis bağlantı başarısız";
                return;
            }

            OpenRemote(r.AgentToken, cihaz.FirmaAdi, cihaz.PcAdi, r.OturumId);
            DurumText.Text = "Bağlandı: " + kod;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Servis bağlantı", MessageBoxButton.OK, MessageBoxImage.Error);
            DurumText.Text = "Servis bağlantı hatası";
        }
    }

    /// <summary>
    /// A double-click on a talep row reuses the open button's handler, including its "select a row"
    /// check.
    /// </summary>
    private void TalepGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => TalepAc_Click(sender, e);

    /// <summary>
    /// Cancels the selected talep on the server after confirmation and then does a full refresh to
    /// remove it from the grid.
    /// </summary>
    private async void TalepSil_Click(object sender, RoutedEventArgs e)
    {
        if (TalepGrid.SelectedItem is not TalepDto t || t.TalepId == Guid.Empty)
        {
            MessageBox.Show("Silmek için bir talep seçin.", "Bekleyen talepler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var kim = string.IsNullOrWhiteSpace(t.PcAdi) ? t.FirmaAdi : $"{t.FirmaAdi} · {t.PcAdi}";
        if (MessageBox.Show($"{kim}\nBu bekleyen destek talebi silinsin mi?", "Talep sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await _session.Api.IptalTalepAsync(t.TalepId);
            DurumText.Text = "Talep silindi";
            await YenileAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Talep sil", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks through OturumSecWindow whether to open normally or as a presentation, then continues
    /// in OpenTalepAsync.
    /// </summary>
    private async void TalepAc_Click(object sender, RoutedEventArgs e)
    {
        if (TalepGrid.SelectedItem is not TalepDto t)
        {
            MessageBox.Show("Bir talep seçin.", "Talepler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sec = new OturumSecWindow(string.IsNullOrWhiteSpace(t.PcAdi) ? t.FirmaAdi : $"{t.FirmaAdi} · {t.PcAdi}") { Owner = this };
        if (sec.ShowDialog() != true) return;
        await OpenTalepAsync(t, sec.Sunum);
    }

    /// <summary>
    /// Opens a talep. If no firm is assigned yet, one is chosen and assigned through BaglantiKodu
    /// first, and then a session is prepared and a window opened. Any cancel or failure stops
    /// before a window opens.
    /// </summary>
    private async Task OpenTalepAsync(TalepDto talep, bool sunum)
    {
        try
        {
            if (!talep.FirmaAtandi)
            {
                if (string.IsNullOrWhiteSpace(talep.BaglantiKodu))
                {
                    MessageBox.Show("Bu talepte bağlantı kodu yok; firma atanamaz.", "Talepler", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var firmaSec = new FirmaSecWindow(_session.Api, $"ID {talep.BaglantiKodu} · {talep.PcAdi} için firma seçin") { Owner = this };
                if (firmaSec.ShowDialog() != true || firmaSec.SecilenFirma is null)
                    return;

                await _session.Api.FirmaAtaAsync(talep.BaglantiKodu, firmaSec.SecilenFirma.CariKod, firmaSec.SecilenFirma.FirmaAdi);
                // The DTO is updated in place so the window title below uses the new firm name
                // before the next refresh.
                talep.FirmaAdi = firmaSec.SecilenFirma.FirmaAdi;
                talep.FirmaAtandi = true;
            }

            var hazir = await HazirlaTalepOturumAsync(talep);
            if (hazir is null) return;

            OpenRemote(hazir.Value.token, talep.FirmaAdi, talep.PcAdi, hazir.Value.oturumId, sunum: sunum);
            DurumText.Text = sunum ? "Sunum: " + talep.PcAdi : "Talep açıldı: " + talep.PcAdi;
            // The refresh afterwards takes the talep out of the pending list if the server changed
            // its state.
            await YenileAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Talepler", MessageBoxButton.OK, MessageBoxImage.Error);
            DurumText.Text = "Talep açma hatası";
        }
    }

    /// <summary>
    /// Picks the token and oturum id for a talep. The talep's own AgentToken is the default. When a
    /// CihazId is known, a server-started oturum supplies both a fresh token and an id. Example:
    /// with no CihazId the talep token is used, the id stays empty and no warning is shown; with a
    /// CihazId but a failed start the talep token is still used and a warning is shown.
    /// </summary>
    private async Task<(string token, Guid oturumId)?> HazirlaTalepOturumAsync(TalepDto talep)
    {
        DurumText.Text = "Oturum başlatılıyor...";
        var token = talep.AgentToken;
        var cihazId = talep.CihazId ?? Guid.Empty;
        var oturumId = Guid.Empty;
        if (cihazId != Guid.Empty)
        {
            var r = await _session.Api.StartOturumAsync(_session.KullaniciId, talep.TalepId, cihazId);
            if (r is not null && r.Ok && !string.IsNullOrWhiteSpace(r.AgentToken))
            {
                token = r.AgentToken;
                oturumId = r.OturumId;
            }
        }

        // Without an oturum id the session still opens, but OpenRemote does not track it and no
        // duration is recorded for reports.
        if (oturumId == Guid.Empty && cihazId != Guid.Empty)
        {
            MessageBox.Show(
                "Oturum kaydı oluşturulamadı. Rapor süresi yazılmaz. Sunucu güncel mi?",
                "Talepler",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Agent token bulunamadı. Müşteri Destek uygulaması açık mı?", "Talepler", MessageBoxButton.OK, MessageBoxImage.Warning);
            DurumText.Text = "Token yok";
            return null;
        }

        return (token, oturumId);
    }

    /// <summary>
    /// Opens a SunumWindow or a RemoteWindow owned by this window. A non-empty oturum id is kept in
    /// _acikOturumIds until that window closes, which keeps RaporYenileAsync from ending the
    /// session while it is on screen.
    /// </summary>
    private void OpenRemote(string agentToken, string firma, string pc, Guid oturumId = default, string? requesterName = null, bool sunum = false)
    {
        // The title is "firma · pc", or only firma when pc is blank.
        var ad = string.IsNullOrWhiteSpace(pc) ? firma : $"{firma} · {pc}";
        Window win = sunum
            ? new SunumWindow(_session.Api, agentToken, ad, oturumId) { Owner = this }
            : new RemoteWindow(_session.Api, agentToken, ad, oturumId, requesterName, false) { Owner = this };
        if (oturumId != Guid.Empty) _acikOturumIds.Add(oturumId);
        win.Closed += (_, _) =>
        {
            if (oturumId != Guid.Empty) _acikOturumIds.Remove(oturumId);
        };
        win.Show();
        win.Activate();
    }
}
