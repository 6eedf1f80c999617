using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views;

/// <summary>
/// The "update available" window: shows the new version + release notes. "Update Now" downloads
/// the installer (with a progress bar) and launches it; "Cancel" closes the window.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateManifest _manifest;
    private readonly CancellationTokenSource _cts = new();

    // Guards the Window_Closing handler so it doesn't shut the app down when the installer
    // is being launched.
    private bool _proceedingToInstall;

    public UpdateAvailableWindow(UpdateService updateService, UpdateManifest manifest)
    {
        _updateService = updateService;
        _manifest = manifest;

        InitializeComponent();

        TitleText.Text = "Update available: v" + manifest.Version;
        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "No release notes provided."
            : manifest.ReleaseNotes;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // While the installer is being launched, closing must not shut the app down.
        if (_proceedingToInstall)
        {
            return;
        }

        // Closing the window without proceeding to install shuts the app down.
        Application.Current.Shutdown();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closing raises Window_Closing, which shuts the application down, so Cancel exits the
        // app.
        Close();
    }

    // async void by design: this is a WPF event handler — awaiting inside it keeps the UI
    // responsive during the download.
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        PromptPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        // Progress<T> created on the UI thread reports back on it, so the callback can touch
        // controls. A pct of 42.6 shows as "43%".
        var progress = new Progress<double>(pct =>
        {
            DownloadProgressBar.Value = pct;
            ProgressPercentText.Text = $"{pct:0}%";
        });

        try
        {
            ProgressStatusText.Text = "Downloading v" + _manifest.Version + "...";
            string installerPath = await _updateService.DownloadInstallerAsync(_manifest, progress, _cts.Token);

            ProgressStatusText.Text = "Installing...";
            ProgressPercentText.Text = "100%";
            DownloadProgressBar.Value = 100;

            // Set before launching, because the launch exits the app and the Closing handler would
            // otherwise call Shutdown.
            _proceedingToInstall = true;
            _updateService.LaunchInstallerAndExit(installerPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Couldn't download the update:\n\n" + ex.Message + "\n\nYou can try again or cancel.",
                "Update Failed", MessageBoxButton.OK, MessageBoxImage.Warning);

            // On failure the prompt is restored so the user can retry or cancel.
            ProgressPanel.Visibility = Visibility.Collapsed;
            PromptPanel.Visibility = Visibility.Visible;
        }
    }
} // end class UpdateAvailableWindow
