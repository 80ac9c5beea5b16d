/*
 * Shows a notification that offers two choices and places itself at the bottom-right of the work
 * area once loaded. It hands the choice to Secildi, where true means presenting.
 */
using System.Windows;

namespace DestekV2.Konsol;

public partial class TalepNotifyWindow : Window
{
    /// <summary>true = sunum, false = destek</summary>
    public Action<bool>? Secildi { get; set; }

    public TalepNotifyWindow(string baslik, string detay)
    {
        InitializeComponent();
        BaslikText.Text = baslik;
        var d = string.IsNullOrWhiteSpace(detay) ? "" : detay.Trim() + "\n";
        DetayText.Text = d + "Destek ver: karşı ekranı açar. Sunum yap: karşı taraf sizin ekranınızı görür.";
        DetayText.Visibility = Visibility.Visible;
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - Width - 16;
            // ActualHeight is only set after layout, which is why the window is placed in Loaded.
            Top = wa.Bottom - ActualHeight - 24;
        };
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
    private void Destek_Click(object sender, RoutedEventArgs e) => Sec(false);
    private void Sunum_Click(object sender, RoutedEventArgs e) => Sec(true);

    private void Sec(bool sunum)
    {
        var cb = Secildi;
        // Clearing the callback before Close stops it from running twice; closing with Kapat
        // invokes nothing.
        Secildi = null;
        Close();
        cb?.Invoke(sunum);
    }
}
