/*
 * Binds the main view model and restarts the announcement ticker whenever a banner-related
 * property changes. On load, it can check for an update and show UpdateAvailableWindow modally
 * when a manifest comes back. The ticker slides a panel from the canvas's right edge to just past
 * its left edge and repeats forever.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using JALLETO.App.Services;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateAnnouncementTicker();

        if (DataContext is not MainViewModel vm)
            return;

        // The update check is skipped when CheckOnStartup is off, but the ticker has already been
        // started above.
        if (!vm.AppSettings.Update.CheckOnStartup)
            return;

        var updateService = new UpdateService();
        var result = await updateService.CheckForUpdateAsync();
        if (result.Manifest is not null)
        {
            var dialog = new UpdateAvailableWindow(updateService, result.Manifest) { Owner = this };
            dialog.ShowDialog();
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.ShowAnnouncementBanner) or
            nameof(MainViewModel.IsAnnouncementBannerScrolling) or
            nameof(MainViewModel.AnnouncementBannerText))
        {
            UpdateAnnouncementTicker();
        }
    }

    private void UpdateAnnouncementTicker()
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Passing null removes any running animation first, so hiding the banner or changing its
        // text never leaves an old animation running.
        AnnouncementTickerTransform.BeginAnimation(TranslateTransform.XProperty, null);

        if (!vm.ShowAnnouncementBanner || !vm.IsAnnouncementBannerScrolling)
            return;

        // The new text may not have been measured yet, so sizing is deferred to Loaded priority.
        // The banner state is checked again because it may have changed in the meantime.
        Dispatcher.InvokeAsync(() =>
        {
            if (!vm.ShowAnnouncementBanner || !vm.IsAnnouncementBannerScrolling)
                return;

            var canvasWidth = AnnouncementTickerCanvas.ActualWidth > 0
                ? AnnouncementTickerCanvas.ActualWidth
                : ActualWidth;
            var textWidth = AnnouncementTickerPanel.ActualWidth > 0
                ? AnnouncementTickerPanel.ActualWidth
                : 400;

            var totalDistance = canvasWidth + textWidth;
            // The ticker moves about 80 units per second, with a minimum of 4 seconds per pass.
            // For example, a canvas of 800 and text of 400 give 1200 / 80 = 15 seconds.
            var durationSeconds = Math.Max(4, totalDistance / 80.0);

            var animation = new DoubleAnimation
            {
                From = canvasWidth,
                To = -textWidth,
                Duration = TimeSpan.FromSeconds(durationSeconds),
                RepeatBehavior = RepeatBehavior.Forever
            };

            AnnouncementTickerTransform.BeginAnimation(TranslateTransform.XProperty, animation);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
