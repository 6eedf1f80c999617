/*
 * Code-behind for a modal settings window that binds to itself and exposes the sections of one
 * shared AppSettings object to XAML. A category list picks which of eight panels is visible.
 * Per-source score weights are copied into editable rows that reach the settings dictionary only
 * on Save. Folder pickers and Reset Defaults write the settings at once and rebind the window to
 * refresh what it shows. Ollama and update checks run from buttons, and Logout closes the window
 * before calling the caller's callback.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views
{
    /// <summary>
    /// Row pairing one scrapeable source location with its editable
    /// score weight value.
    /// </summary>
    public class SourceWeightRow
        {
            public SourceLocation Location { get; }
            public string Label { get; }
            /// <summary>
            /// Edited through bindings while the window is open; the settings dictionary is
            /// untouched until Save_Click copies it back.
            /// </summary>
            public double Weight { get; set; }

            public SourceWeightRow(SourceLocation location, double weight)
            {
                Location = location;
                // Label is computed once from the location, so it stays fixed for the row's
                // lifetime.
                Label = SourceLocationDisplay.ToLabel(location);
                Weight = weight;
            }
        }

        public partial class SettingsWindow : Window
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Supplied by the caller and invoked only after the user confirms logout and this window
        /// is closed.
        /// </summary>
        private readonly Action _logout;
        public CreditService Credits { get; }

        public ScoringSettings Scoring => _settings.Scoring;
        public CrawlSettings Crawl => _settings.Crawl;
        public AiSettings Ai => _settings.Ai;
        public NegotiationSettings Negotiation => _settings.Negotiation;
        public OutreachSettings Outreach => _settings.Outreach;
        public TrackingSettings Tracking => _settings.Tracking;
        public UpdateSettings Update => _settings.Update;

        public string EmailHistoryFolderPath
        {
            get => _settings.EmailHistoryFolderPath;
            set => _settings.EmailHistoryFolderPath = value;
        }

        public string CampaignDataFolderPath
        {
            get => _settings.CampaignDataFolderPath;
            set => _settings.CampaignDataFolderPath = value;
        }

        public string[] TimeRangeOptions { get; } =
        {
            "Last 24 hours",
            "Last 7 days",
            "Last 30 days",
            "All time"
        };

        public ObservableCollection<SourceWeightRow> SourceWeights { get; } = new ObservableCollection<SourceWeightRow>();

        public SettingsWindow(AppSettings settings, CreditService credits, Action logout)
        {
            _settings = settings;
            Credits = credits;
            _logout = logout;
            InitializeComponent();
            // Rows are built before DataContext is set, so the first binding pass already sees
            // every weight.
            LoadSourceWeights();
            DataContext = this;
            CurrentVersionText.Text = "Current Version: " + AppVersion.Current;
            // Done after InitializeComponent so the SelectionChanged handler finds the panels and
            // collapses all but ScoringPanel.
            CategoryList.SelectedIndex = 0;
        }

        private void LoadSourceWeights()
        {
            // Clearing first makes this safe to call again, as Reset Defaults does, without
            // duplicating rows.
            SourceWeights.Clear();
            foreach (var kvp in _settings.Scoring.SourceLocationWeights)
            {
                SourceWeights.Add(new SourceWeightRow(kvp.Key, kvp.Value));
            }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fires during InitializeComponent() before the named StackPanel
            // fields exist.
            if (ScoringPanel == null) return;
            // Order must match the CategoryList items: index i shows panels[i], so SelectedIndex 3
            // shows SendingPanel and hides the other seven, while an index of -1 collapses all.
            var panels = new[]
            {
                ScoringPanel, AiPanel, NegotiationPanel, SendingPanel,
                TrackingPanel, StoragePanel, UpdatesPanel, AccountPanel
            };
            int selected = CategoryList.SelectedIndex;
            for (int i = 0; i < panels.Length; i++)
            {
                panels[i].Visibility = i == selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in SourceWeights)
            {
                // The indexer adds or overwrites each location's entry, so every row reaches the
                // dictionary in one pass.
                _settings.Scoring.SourceLocationWeights[row.Location] = row.Weight;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Row weight edits are dropped here because they were never copied into the settings
            // dictionary.
            DialogResult = false;
        }

        private async void CheckOllamaStatus_Click(object sender, RoutedEventArgs e)
        {
            OllamaStatusText.Text = "Checking...";
            try
            {
                var service = new OllamaService(_settings.Ai);
                var status = await service.CheckStatusAsync();
                OllamaStatusText.Text = status.Message;
            }
            catch (Exception ex)
            {
                // Caught here because an exception escaping an async void handler would not reach
                // the caller.
                OllamaStatusText.Text = "Check failed: " + ex.Message;
            }
        }

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the await so repeated clicks cannot start overlapping checks; it is
            // re-enabled before any outcome is handled.
            CheckForUpdatesButton.IsEnabled = false;
            UpdateCheckStatusText.Text = "Checking...";
            var updateService = new UpdateService();
            var result = await updateService.CheckForUpdateAsync();
            CheckForUpdatesButton.IsEnabled = true;

            // An error takes precedence; with no error, a null manifest means the app is already
            // up to date.
            if (result.Error != null)
            {
                UpdateCheckStatusText.Text = "Check failed: " + result.Error;
                return;
            }

            if (result.Manifest == null)
            {
                UpdateCheckStatusText.Text = "You're up to date (v" + AppVersion.Current + ").";
                return;
            }

            UpdateCheckStatusText.Text = "";
            var dialog = new UpdateAvailableWindow(updateService, result.Manifest) { Owner = this };
            dialog.ShowDialog();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    this,
                    "Log out of JALLETO? You'll need your email and password to log back in.",
                    "Log Out",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The settings window closes before the logout callback runs, and ShowDialog returns
            // false to the caller.
            DialogResult = false;
            _logout();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose Email History Folder"
            };

            // Only an existing folder is used as the starting location; otherwise the dialog opens
            // at its default.
            if (Directory.Exists(_settings.EmailHistoryFolderPath))
            {
                dialog.InitialDirectory = _settings.EmailHistoryFolderPath;
            }

            if (dialog.ShowDialog() == true)
            {
                _settings.EmailHistoryFolderPath = dialog.FolderName;
                // The path properties raise no change notifications, so clearing and restoring
                // DataContext makes every binding re-read the new path.
                DataContext = null;
                DataContext = this;
            }
        }

        private void BrowseCampaignFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose Campaign Data Folder"
            };

            if (Directory.Exists(_settings.CampaignDataFolderPath))
            {
                dialog.InitialDirectory = _settings.CampaignDataFolderPath;
            }

            if (dialog.ShowDialog() == true)
            {
                // Same rebind as BrowseFolder_Click, so the campaign folder text shows the chosen
                // path.
                _settings.CampaignDataFolderPath = dialog.FolderName;
                DataContext = null;
                DataContext = this;
            }
        }

        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            var defaultScoring = ScoringSettings.CreateDefault();
            var defaultCrawl = CrawlSettings.CreateDefault();
            var defaultNegotiation = NegotiationSettings.CreateDefault();
            var defaultOutreach = OutreachSettings.CreateDefault();

            // Only the fields listed below are reset, straight into the settings objects; AI,
            // tracking, update and folder settings are left as they are.
            _settings.Scoring.DomainMatchBonus = defaultScoring.DomainMatchBonus;
            _settings.Scoring.PrefixQualityBonus = defaultScoring.PrefixQualityBonus;
            _settings.Scoring.GoodPrefixes = defaultScoring.GoodPrefixes;
            _settings.Scoring.ShortLocalPartMaxBonus = defaultScoring.ShortLocalPartMaxBonus;
            _settings.Scoring.ShortLocalPartBaselineLength = defaultScoring.ShortLocalPartBaselineLength;
            // The default dictionary replaces the old one, so LoadSourceWeights below must run to
            // rebuild rows from it.
            _settings.Scoring.SourceLocationWeights = defaultScoring.SourceLocationWeights;

            _settings.Crawl.MaxConcurrentDomains = defaultCrawl.MaxConcurrentDomains;
            _settings.Crawl.RequestTimeoutSeconds = defaultCrawl.RequestTimeoutSeconds;
            _settings.Crawl.UsePoliteDelay = defaultCrawl.UsePoliteDelay;
            _settings.Crawl.PoliteDelayMs = defaultCrawl.PoliteDelayMs;

            _settings.Negotiation.StartPercent = defaultNegotiation.StartPercent;
            _settings.Negotiation.IncrementPercent = defaultNegotiation.IncrementPercent;
            _settings.Negotiation.MaxRounds = defaultNegotiation.MaxRounds;

            _settings.Outreach.DailyLimit = defaultOutreach.DailyLimit;
            _settings.Outreach.DefaultCheckInboxTimeRange = defaultOutreach.DefaultCheckInboxTimeRange;

            // Rows are rebuilt first, then the rebind refreshes every other field shown from the
            // reset settings.
            LoadSourceWeights();
            DataContext = null;
            DataContext = this;
        }
    }
}
