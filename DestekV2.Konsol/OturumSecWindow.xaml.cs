using System.Windows;

namespace DestekV2.Konsol;

/// <summary>Give support (the remote screen) or present (the other side sees this screen).</summary>
public partial class OturumSecWindow : Window
{
    public bool Sunum { get; private set; }

    public OturumSecWindow(string subtitle)
    {
        InitializeComponent();
        AltBaslikText.Text = subtitle;
    }

    private void Destek_Click(object sender, RoutedEventArgs e) => Sec(false);
    private void Sunum_Click(object sender, RoutedEventArgs e) => Sec(true);

    private void Sec(bool sunum)
    {
        Sunum = sunum;
        DialogResult = true;
    }
}
