/*
 * Two flags let the window tell a finished export from one the user abandoned. Complete sets
 * isComplete before it closes the window, so Window_Closing then raises no cancellation request.
 * Window_Closed sets isClosed, so Complete leaves alone a window the user has already shut.
 */
using System.ComponentModel;
using System.Windows;

namespace TreeSong;

/// <summary>
/// Shows the video export's progress. Cancel, or closing the window, raises CancellationRequested;
/// Complete closes it once the export has ended.
/// </summary>
public partial class VideoExportProgressWindow : Window
{
    private bool isComplete;
    private bool isClosed;

    public VideoExportProgressWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? CancellationRequested;

    public void SetProgress(string message, double maximum, double value, bool isIndeterminate)
    {
        MessageText.Text = message;
        ExportProgressBar.Maximum = maximum;
        ExportProgressBar.Value = value;
        ExportProgressBar.IsIndeterminate = isIndeterminate;
    }

    public void Complete()
    {
        isComplete = true;
        if (!isClosed)
            Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button keeps repeated clicks from raising more requests; the window stays
        // open until Complete closes it.
        CancelButton.IsEnabled = false;
        MessageText.Text = "Cancelling…";
        CancellationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // A user closing the window mid-export counts as a cancel, and the close still goes ahead
        // because e.Cancel is left unset.
        if (!isComplete)
            CancellationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Window_Closed(object? sender, EventArgs e) => isClosed = true;
}
