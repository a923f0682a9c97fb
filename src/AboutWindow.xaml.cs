/*
 * Shows the About dialog with the assembly version cut to three parts.
 */
using System.Windows;

namespace TreeSong;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version?.ToString(3);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
