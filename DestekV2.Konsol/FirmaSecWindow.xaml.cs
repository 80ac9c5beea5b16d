/*
 * A dialog for picking a firm from a list fetched once from the API when the window loads. Each
 * change to the search text re-filters that cached list locally, by code or name and ignoring
 * case, then rebinds the grid sorted by name. The OK button is enabled only while a FirmaDto is
 * selected. OK or a double-click stores that firm in SecilenFirma and closes the dialog with true.
 * A load failure or an empty list is reported in a message box instead of being thrown.
 */
using System.Windows;
using System.Windows.Controls;
using DestekV2.Shared.Models;

namespace DestekV2.Konsol;

/// <summary>Cari listesinden firma seçimi.</summary>
public partial class FirmaSecWindow : Window
{
    private readonly ApiClient _api;
    /// <summary>
    /// Full unfiltered list from the last load; it starts empty, so filtering before the load ends
    /// shows an empty grid.
    /// </summary>
    private List<FirmaDto> _tumFirmalar = new();

    public FirmaDto? SecilenFirma { get; private set; }

    public FirmaSecWindow(ApiClient api, string? altBaslik = null)
    {
        InitializeComponent();
        _api = api;
        if (!string.IsNullOrWhiteSpace(altBaslik))
            AltBaslikText.Text = altBaslik;

        // The async handler relies on YukleAsync catching its own exceptions.
        Loaded += async (_, _) => await YukleAsync();
    }

    private async Task YukleAsync()
    {
        try
        {
            _tumFirmalar = await _api.GetFirmaListeAsync();
            // Filtering runs before the empty check, so the grid is rebound even when no firms
            // came back.
            UygulaFiltre();
            if (_tumFirmalar.Count == 0)
                MessageBox.Show(
                    "Cari listesi boş.\n\nSunucu appsettings.json içinde FirmaKaynak dolu mu?",
                    "Firma listesi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Firma listesi alınamadı:\n" + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UygulaFiltre()
    {
        // Null text counts as empty, and a whitespace-only query shows every firm.
        var q = (AramaBox.Text ?? "").Trim();
        IEnumerable<FirmaDto> liste = _tumFirmalar;
        if (!string.IsNullOrWhiteSpace(q))
        {
            // A firm whose code and name are both null never matches a non-empty query; for
            // example, "ab" matches the code "AB01" regardless of case.
            liste = liste.Where(f =>
                (f.CariKod?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (f.FirmaAdi?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        FirmaGrid.ItemsSource = liste.OrderBy(f => f.FirmaAdi, StringComparer.OrdinalIgnoreCase).ToList();
        // The button state is recomputed after rebinding because the earlier selection may be gone
        // from the new list.
        OkButton.IsEnabled = FirmaGrid.SelectedItem != null;
    }

    private void AramaBox_TextChanged(object sender, TextChangedEventArgs e) => UygulaFiltre();

    private void FirmaGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        OkButton.IsEnabled = FirmaGrid.SelectedItem is FirmaDto;
    }

    private void FirmaGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FirmaGrid.SelectedItem is FirmaDto)
            Ok_Click(sender, e);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The check is repeated because this handler is reached from both the button and a
        // double-click.
        if (FirmaGrid.SelectedItem is not FirmaDto dto)
            return;
        SecilenFirma = dto;
        DialogResult = true;
        Close();
    }

    private void Iptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
