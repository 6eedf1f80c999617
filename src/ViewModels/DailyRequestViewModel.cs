using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALLETO.App.Messages;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// The daily request page: pick the incoming account, record a client and
/// how many sites they need, generate sites matching their requirements,
/// and copy them to the clipboard.
/// </summary>
public partial class DailyRequestViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly SitesDatabaseViewModel _sitesDatabase;

    public ObservableCollection<EmailAccount> EmailAccounts { get; } = new();
    public ObservableCollection<string> KnownClientNames { get; } = new();
    public ObservableCollection<Site> GeneratedSites { get; } = new();

    [ObservableProperty]
    private EmailAccount? _selectedEmailAccount;

    [ObservableProperty]
    private string _clientName = string.Empty;

    [ObservableProperty]
    private string _minDa = string.Empty;

    [ObservableProperty]
    private string _minDr = string.Empty;

    [ObservableProperty]
    private string _nicheFilter = string.Empty;

    [ObservableProperty]
    private string _minTraffic = string.Empty;

    [ObservableProperty]
    private int _sitesNeeded = 10;

    [ObservableProperty]
    private string _generateStatusMessage = string.Empty;

    public DailyRequestViewModel(AppSettings appSettings, SitesDatabaseViewModel sitesDatabase)
    {
        _appSettings = appSettings;
        _sitesDatabase = sitesDatabase;
        RefreshAccounts();
        foreach (var name in _sitesDatabase.UsageLog.Select(e => e.ClientName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            KnownClientNames.Add(name);

        // The default messenger holds this recipient weakly, so the registration alone does not
        // keep the view model alive.
        WeakReferenceMessenger.Default.Register<AccountsChangedMessage>(this, (_, _) => RefreshAccounts());
    }

    /// <summary>Reloads the account list from the settings, keeping the current pick.</summary>
    public void RefreshAccounts()
    {
        // Read before the list is cleared so the same account can be picked again by address. If
        // it is gone, the first account is used, or null when there are none.
        string? previouslySelected = SelectedEmailAccount?.EmailAddress;
        EmailAccounts.Clear();
        foreach (var account in _appSettings.EmailAccounts)
            EmailAccounts.Add(account);

        SelectedEmailAccount = EmailAccounts.FirstOrDefault(a => a.EmailAddress == previouslySelected)
            ?? EmailAccounts.FirstOrDefault();
    }

    [RelayCommand]
    private void Generate()
    {
        // Cleared before the checks, so a failed check leaves no results from an earlier run.
        GeneratedSites.Clear();

        if (SelectedEmailAccount == null)
        {
            GenerateStatusMessage = "Select an email account first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(ClientName))
        {
            GenerateStatusMessage = "Enter a client/lead name first.";
            return;
        }
        if (SitesNeeded <= 0)
        {
            GenerateStatusMessage = "Enter how many sites you need.";
            return;
        }

        // A blank or digit-free filter gives null, which means no limit for that column.
        double? minDa = ParseLeadingNumber(MinDa);
        double? minDr = ParseLeadingNumber(MinDr);
        double? minTraffic = ParseLeadingNumber(MinTraffic);
        string niche = NicheFilter.Trim();
        string client = ClientName.Trim();

        // Queried live from the sites database each time, so Generate always
        // reflects whatever is currently loaded.
        var matches = _sitesDatabase.Sites
            .Where(s => !string.IsNullOrWhiteSpace(s.Url))
            .Where(s => minDa == null || (ParseLeadingNumber(s.Da) is double da && da >= minDa))
            .Where(s => minDr == null || (ParseLeadingNumber(s.Dr) is double dr && dr >= minDr))
            .Where(s => minTraffic == null || (ParseLeadingNumber(s.Traffic) is double tr && tr >= minTraffic))
            .Where(s => niche == "" || s.Niche.Contains(niche, StringComparison.OrdinalIgnoreCase))
            // Sites already logged for this client are left out, the names compared as KnownClientNames does.
            .Where(s => !_sitesDatabase.UsageLog.Any(e => e.SiteUrl == s.Url && e.ClientName.Trim().Equals(client, StringComparison.OrdinalIgnoreCase)))
            .Take(SitesNeeded)
            .ToList();

        foreach (var site in matches)
            GeneratedSites.Add(site);
        _sitesDatabase.UsageLog.AddRange(matches.Select(s => new SiteUsageLogEntry { SiteUrl = s.Url, ClientName = client, EmailAccount = SelectedEmailAccount.EmailAddress }));
        _sitesDatabase.PersistData();

        // Names are stored trimmed and compared ignoring case, so "Acme " and "acme" count as one.
        if (!KnownClientNames.Contains(ClientName.Trim(), StringComparer.OrdinalIgnoreCase))
            KnownClientNames.Add(ClientName.Trim());

        GenerateStatusMessage = matches.Count == 0
            ? "No sites in the database match these filters."
            : matches.Count < SitesNeeded
                ? $"Found only {matches.Count} of the {SitesNeeded} sites requested matching these filters."
                : $"Found {matches.Count} matching site(s) not yet sent to this client.";
    }

    [RelayCommand]
    private void CopyGeneratedSites()
    {
        // With nothing generated, the clipboard and status message stay as they are.
        if (GeneratedSites.Count == 0)
            return;

        ClipboardHelper.SetText(string.Join(Environment.NewLine, GeneratedSites.Select(s => s.Url)));
        GenerateStatusMessage = $"Copied {GeneratedSites.Count} site URL(s) to the clipboard.";
    }

    /// <summary>
    /// Keeps every digit and dot anywhere in the text, so "12,500" gives 12500 and "1.2K" gives
    /// 1.2. The dot is read as the decimal point whatever the app's culture. A result with two
    /// dots fails to parse and gives null.
    /// </summary>
    private static double? ParseLeadingNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var digits = new string(text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
    }
}
