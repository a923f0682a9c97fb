using System.IO;
using System.Windows;

namespace TreeSong;

/// <summary>
/// Asks for a project name; OK sets ProjectDirectory to a folder of that name inside
/// DefaultProjectsDirectory.
/// </summary>
public partial class ProjectSaveWindow : Window
{
    public ProjectSaveWindow(string suggestedName)
    {
        InitializeComponent();
        ProjectNameTextBox.Text = suggestedName;
        ProjectFolderText.Text = "Saved in " + DefaultProjectsDirectory;
        ProjectNameTextBox.SelectAll();
        ProjectNameTextBox.Focus();
    }

    public static string DefaultProjectsDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TreeSong Projects");

    public string? ProjectDirectory { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = ProjectNameTextBox.Text.Trim();
        // The name becomes one folder, so it can hold no path separators or other invalid characters.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "Give the project a name that can be a folder name.", "Save project",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ProjectDirectory = Path.Combine(DefaultProjectsDirectory, name);
        DialogResult = true;
    }
}
