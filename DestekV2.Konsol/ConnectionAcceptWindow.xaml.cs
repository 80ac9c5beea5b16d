/*
 * Modal yes/no prompt for a connection. An optional message replaces the default text, the window
 * brings itself forward once loaded, and each button sets Accepted and DialogResult to the same
 * value before closing.
 */
using System.Windows;

namespace DestekV2.Konsol;

public partial class ConnectionAcceptWindow : Window
{
    public bool Accepted { get; private set; }

    public ConnectionAcceptWindow(string? mesaj = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(mesaj))
            MesajText.Text = mesaj;

        Loaded += (_, _) => Activate();
    }

    private void Evet_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
        Close();
    }

    private void Hayir_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
        Close();
    }
}
