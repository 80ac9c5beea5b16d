/*
 * A modal dialog for correcting an end date and time so that it is never earlier than a given
 * start. The constructor fills the hour list with 00–23 and the minute list with 00–59, so each
 * combo's SelectedIndex equals its value. It then preselects the existing end, or the current
 * time, raised to the start if it is earlier. Save rebuilds the moment from the date and the two
 * indexes and checks it against the start. Only a successful save sets SecilenBitis and a true
 * DialogResult; cancel sets false.
 */
using System.Windows;

namespace DestekV2.Konsol;

/// <summary>Bitiş tarihi düzeltme penceresi.</summary>
public partial class BitisDuzeltWindow : Window
{
    /// <summary>
    /// Start moment, kept for the save check so the chosen end cannot fall before it.
    /// </summary>
    private readonly DateTime _baslangic;

    /// <summary>
    /// Written only on a successful save; after a cancel it keeps its default value.
    /// </summary>
    public DateTime SecilenBitis { get; private set; }

    public BitisDuzeltWindow(DateTime baslangic, DateTime? mevcutBitis, string? ozet = null)
    {
        InitializeComponent();
        _baslangic = baslangic;
        if (!string.IsNullOrWhiteSpace(ozet))
            AltBaslikText.Text = ozet;

        BaslangicHint.Text =
            $"Başlangıç: {baslangic:dd.MM.yyyy HH:mm} — bitiş bundan önce olamaz.";

        // Items are added in ascending order, so an index equals the hour or minute it shows, and
        // Kaydet_Click reads SelectedIndex as that value.
        for (var h = 0; h < 24; h++)
            SaatCombo.Items.Add(h.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        for (var m = 0; m < 60; m++)
            DakikaCombo.Items.Add(m.ToString("00", System.Globalization.CultureInfo.InvariantCulture));

        // With no existing end the current time is proposed; for example, start 10:15 and now
        // 09:00 preselects 10:15.
        var hedef = mevcutBitis ?? DateTime.Now;
        if (hedef < baslangic)
            hedef = baslangic;

        TarihPicker.SelectedDate = hedef.Date;
        SaatCombo.SelectedIndex = Math.Clamp(hedef.Hour, 0, 23);
        DakikaCombo.SelectedIndex = Math.Clamp(hedef.Minute, 0, 59);
    }

    private void Iptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        if (!TarihPicker.SelectedDate.HasValue)
        {
            MessageBox.Show("Tarih seçin.", "Bitiş düzelt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SaatCombo.SelectedIndex < 0 || DakikaCombo.SelectedIndex < 0)
        {
            MessageBox.Show("Saat ve dakika seçin.", "Bitiş düzelt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var saat = SaatCombo.SelectedIndex;
        var dakika = DakikaCombo.SelectedIndex;
        // Builds the end time from the picked date's midnight plus the combo indexes, e.g. 05.03
        // with index 14 and 30 gives 05.03 14:30.
        var secilen = TarihPicker.SelectedDate.Value.Date
            .AddHours(saat)
            .AddMinutes(dakika);
        // The combos hold no seconds, so the start's own minute stands for the start itself.
        if (secilen < _baslangic && secilen.AddMinutes(1) > _baslangic)
            secilen = _baslangic;

        // Only a minute wholly before the start's minute reaches this point; for example, with a
        // start at 14:30:45, picking 14:29 is rejected while 14:30 became the start.
        if (secilen < _baslangic)
        {
            MessageBox.Show(
                $"Bitiş başlangıçtan önce olamaz.\nBaşlangıç: {_baslangic:dd.MM.yyyy HH:mm}",
                "Bitiş düzelt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Set before DialogResult so the value is in place when the dialog reports success.
        SecilenBitis = secilen;
        DialogResult = true;
        Close();
    }
}
