/*
 * A modal dialog that asks for one line of text, prefilled with initial, and returns it trimmed in
 * Value once OK is pressed.
 */
using System.Windows;

namespace DestekV2.Konsol;

public partial class PromptTextWindow : Window
{
    public string Value { get; private set; } = "";

    public PromptTextWindow(string title, string subtitle, string label, string initial)
    {
        InitializeComponent();
        Title = title;
        AltBaslikText.Text = subtitle;
        EtiketText.Text = label;
        DegerBox.Text = initial;
        // Focusing and selecting wait for Loaded, so typing replaces the prefilled value.
        Loaded += (_, _) =>
        {
            DegerBox.Focus();
            DegerBox.SelectAll();
        };
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DegerBox.Text))
        {
            // The label doubles as the field name in the warning; for example, a label "Firma"
            // gives "Firma boş olamaz.".
            MessageBox.Show(EtiketText.Text + " boş olamaz.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Value = DegerBox.Text.Trim();
        DialogResult = true;
    }
}
