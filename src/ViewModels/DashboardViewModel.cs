using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using JALLETO.App.Models;
using JALLETO.App.Services;
using SkiaSharp;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Drives the Dashboard command centre: hero stats, per-module summary cards, a send trend
/// line, a thread status donut and the shared activity feed. Purely aggregates state the
/// existing modules already hold in memory - nothing on this page introduces its own data store.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private static readonly Color GreenColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#18B368")!;
    private static readonly Color AmberColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#F0A73C")!;
    private static readonly Color RedColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4B62")!;
    private static readonly Color BlueColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#4A6CF7")!;
    private static readonly Color GrayColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#98A2B3")!;

    /// <summary>
    /// Passed as MaxBarHeight to every ChartBar on the three module cards.
    /// </summary>
    private const double MiniChartHeight = 46;
    private const int MaxActivityItems = 20;

    private readonly DiscoveryViewModel _discovery;
    private readonly VerificationViewModel _verification;
    private readonly EmailSenderViewModel _emailSender;
    private readonly OutreachNegotiationViewModel _outreach;
    private readonly ActivityLogService _activityLog;
    private readonly Func<string, bool> _navigateToModule;

    /// <summary>Campaigns run within the selected range.</summary>
    [ObservableProperty] private int _heroCampaignsRun;

    /// <summary>Deal threads closed (status DealDone) within the selected range.</summary>
    [ObservableProperty] private int _heroDealsClosed;

    [ObservableProperty] private int _totalDomainsScanned;
    [ObservableProperty] private int _totalEmailsFound;
    [ObservableProperty] private int _totalVerifiedValid;
    [ObservableProperty] private int _totalLeads;
    [ObservableProperty] private int _totalCampaignsRun;
    [ObservableProperty] private int _totalDealsInPipeline;
    [ObservableProperty] private int _senderTotalOpens;
    [ObservableProperty] private int _senderTotalBounces;
    [ObservableProperty] private int _senderTotalClicks;
    [ObservableProperty] private int _activeCampaignsCount;
    [ObservableProperty] private bool _hasSendTrendData;

    /// <summary>
    /// Selected range: Last 24 hours, Last 7 days, Last 30 days and
    /// All time. Exposed as four computed flags (rather than a bindable enum) so a WPF style
    /// trigger can compare against a constant with no value converter - and so
    /// the cutoff logic stays here instead of leaking into XAML.
    /// </summary>
    public bool IsRangeLast24h => SelectedTimeRange == DashboardTimeRange.Last24Hours;
    public bool IsRangeLast7d => SelectedTimeRange == DashboardTimeRange.Last7Days;
    public bool IsRangeLast30d => SelectedTimeRange == DashboardTimeRange.Last30Days;
    public bool IsRangeAllTime => SelectedTimeRange == DashboardTimeRange.AllTime;

    [RelayCommand]
    private void SetTimeRange(DashboardTimeRange range) => SelectedTimeRange = range;

    /// <summary>
    /// Cutoff for filtering created-date/final-status data within the selected range. Null means
    /// "all of it". The send trend switches to an hourly axis only for the 24-hour range.
    /// </summary>
    private DateTime? Cutoff => SelectedTimeRange switch
    {
        DashboardTimeRange.Last24Hours => DateTime.Now.AddHours(-24),
        DashboardTimeRange.Last7Days => DateTime.Now.AddDays(-7),
        DashboardTimeRange.Last30Days => DateTime.Now.AddDays(-30),
        _ => null
    };

    public bool NoSendTrendData => !HasSendTrendData;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRangeLast24h))]
    [NotifyPropertyChangedFor(nameof(IsRangeLast7d))]
    [NotifyPropertyChangedFor(nameof(IsRangeLast30d))]
    [NotifyPropertyChangedFor(nameof(IsRangeAllTime))]
    private DashboardTimeRange _selectedTimeRange = DashboardTimeRange.AllTime;

    /// <summary>
    /// Past-7-days pill-bar data for each hero card's micro-chart. Fixed at 7 bars, NOT
    /// affected by <see cref="SelectedTimeRange"/> - centering a 7-day view around an empty "today"
    /// when the chosen range is, e.g., last month would look misleading next to the full-size total.
    /// Today is just the visual focal point of a fixed rolling window.
    /// </summary>
    public ObservableCollection<MiniBarItem> HeroCampaignsSparkline { get; } = [];
    public ObservableCollection<MiniBarItem> HeroDealsSparkline { get; } = [];

    public ObservableCollection<ChartBar> DiscoveryChartBars { get; } = [];
    [ObservableProperty] private string _discoverySummaryText = "No scans run yet.";

    public ObservableCollection<ChartBar> VerificationChartBars { get; } = [];
    [ObservableProperty] private string _verificationSummaryText = "No verifications run yet.";

    public ObservableCollection<ChartBar> CampaignStatusBars { get; } = [];

    [ObservableProperty] private ISeries[] _sendTrendSeries = [];
    [ObservableProperty] private Axis[] _sendTrendXAxes = [];
    [ObservableProperty] private Axis[] _sendTrendYAxes = [];

    [ObservableProperty] private ISeries[] _pipelineDonutSeries = [];
    public ObservableCollection<PipelineLegendItem> PipelineLegendItems { get; } = [];

    [ObservableProperty] private int _totalDealsClosed;
    [ObservableProperty] private int _donutCenterTotal;

    public ObservableCollection<DashboardActivityItem> ActivityFeed { get; } = [];

    public DashboardViewModel(
        DiscoveryViewModel discovery,
        VerificationViewModel verification,
        EmailSenderViewModel emailSender,
        OutreachNegotiationViewModel outreach,
        ActivityLogService activityLog,
        Func<string, bool> navigateToModule)
    {
        _discovery = discovery;
        _verification = verification;
        _emailSender = emailSender;
        _outreach = outreach;
        _activityLog = activityLog;
        _navigateToModule = navigateToModule;

        _activityLog.PropertyChanged += OnActivityLogPropertyChanged;
        // The feed rebuilds on any change to the recent entries, whether an add, a remove or a
        // reset.
        _activityLog.RecentEntries.CollectionChanged += (_, _) => RefreshActivityFeed();

        // This runs last, after every field and handler is set, because Refresh reads all five
        // sources.
        Refresh();
    }

    /// <summary>
    /// A new range rebuilds every card. The four IsRange flags are notified by the attributes on
    /// the field.
    /// </summary>
    partial void OnSelectedTimeRangeChanged(DashboardTimeRange value) => Refresh();

    partial void OnHasSendTrendDataChanged(bool value) => OnPropertyChanged(nameof(NoSendTrendData));

    private void OnActivityLogPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to State and Message affect the feed. Other property changes are ignored.
        if (e.PropertyName is nameof(ActivityLogService.State) or nameof(ActivityLogService.Message))
            RefreshActivityFeed();
    }

    [RelayCommand]
    public void Refresh()
    {
        // Read once so every card filters against the same instant, since Cutoff calls
        // DateTime.Now on each read.
        var cutoff = Cutoff;
        RefreshHeroCards(cutoff);
        RefreshDiscoveryCard(cutoff);
        RefreshVerificationCard(cutoff);
        RefreshSenderCard(cutoff);
        RefreshSendTrend(cutoff);
        RefreshPipelineDonut(cutoff);
        RefreshActivityFeed();
        // The Prospects module keeps no "last used" timestamp on a list, so there is nothing to
        // filter against - lifetime total is the representation.
        TotalLeads = _emailSender.Prospects.Lists.Sum(l => l.Leads.Count);
    }

    private void RefreshHeroCards(DateTime? cutoff)
    {
        // This uses the same filter as RefreshSenderCard, so HeroCampaignsRun always equals
        // TotalCampaignsRun.
        var campaigns = _emailSender.Campaigns.Campaigns
            .Where(c => cutoff is null || c.CreatedDate >= cutoff)
            .ToList();
        HeroCampaignsRun = campaigns.Count;
        // The sparkline takes every campaign, not the range-cut list, so its 7 days stay filled
        // whatever range is selected.
        FillSparkline(HeroCampaignsSparkline, _emailSender.Campaigns.Campaigns.Select(c => c.CreatedDate), BlueColor);

        // A deal counts as closed in range when its last activity falls inside the range, not its
        // creation date.
        var closedThreads = _outreach.AllThreads
            .Where(t => t.Status == ThreadStatus.DealDone && (cutoff is null || t.LastActivityDate >= cutoff))
            .ToList();
        HeroDealsClosed = closedThreads.Count;
        FillSparkline(HeroDealsSparkline, _outreach.AllThreads.Where(t => t.Status == ThreadStatus.DealDone).Select(t => t.LastActivityDate), GreenColor);
    }

    /// <summary>
    /// Always the past 7 calendar days regardless of <see cref="SelectedTimeRange"/> - a 7-bar
    /// sparkline under a hero card is a "this week at a glance" widget by definition.
    /// </summary>
    private static void FillSparkline(ObservableCollection<MiniBarItem> target, IEnumerable<DateTime> dates, Color color)
    {
        target.Clear();
        var today = DateTime.Today;
        var counts = new int[7];
        foreach (var d in dates)
        {
            // Index 0 is today and 6 is six days back, by calendar date, so a campaign at 23:59
            // yesterday counts as one day ago. Future dates give a negative value and are skipped
            // with anything older than a week.
            var daysAgo = (today - d.Date).Days;
            if (daysAgo < 0 || daysAgo >= 7) continue;
            counts[daysAgo]++;
        }
        // If no date falls in the week, every count is zero and MaxCount is 1 rather than 0.
        var max = Math.Max(1, counts.Max());

        // Counts run backwards so the bars go oldest to newest, left to right. If today is Friday
        // the labels read Sat through Fri and the last bar is counts[0].
        for (var i = 6; i >= 0; i--)
        {
            target.Add(new MiniBarItem
            {
                Label = today.AddDays(-i).ToString("ddd"),
                Count = counts[i],
                MaxCount = max,
                Color = color
            });
        }
    }

    private void RefreshDiscoveryCard(DateTime? cutoff)
    {
        // Discovery keeps no per-scan history, so results are filtered on DateFound; results
        // without one count as oldest and drop out of any limited range.
        var results = _discovery.Results
            .Where(r => cutoff is null || (r.DateFound ?? DateTime.MinValue) >= cutoff)
            .ToList();
        TotalDomainsScanned = results.Count;
        var found = results.Count(r => r.Status == DiscoveryStatus.Found);
        var notFound = results.Count(r => r.Status == DiscoveryStatus.NotFound);
        var invalid = results.Count(r => r.Status == DiscoveryStatus.InvalidDomain);
        TotalEmailsFound = found;

        DiscoveryChartBars.Clear();
        if (results.Count > 0)
        {
            // Only these three statuses get bars. A result with any other status still counts in
            // the denominator, so the bars can sum to less than 100.
            DiscoveryChartBars.Add(new ChartBar { Label = "Found", Percentage = 100.0 * found / results.Count, Color = GreenColor, MaxBarHeight = MiniChartHeight });
            DiscoveryChartBars.Add(new ChartBar { Label = "Not Found", Percentage = 100.0 * notFound / results.Count, Color = AmberColor, MaxBarHeight = MiniChartHeight });
            DiscoveryChartBars.Add(new ChartBar { Label = "Invalid", Percentage = 100.0 * invalid / results.Count, Color = RedColor, MaxBarHeight = MiniChartHeight });
        }
        // F0 rounds, so 2 found out of 3 scanned shows as "67% success rate".
        var success = results.Count == 0 ? 0 : 100.0 * found / results.Count;
        DiscoverySummaryText = results.Count == 0
            ? "No scans run yet."
            : $"{results.Count} domain(s) scanned, {success:F0}% success rate.";
    }

    private void RefreshVerificationCard(DateTime? cutoff)
    {
        // A result without DateVerified is treated as oldest and drops out of any limited range,
        // the same as in Discovery.
        var results = _verification.Results
            .Where(r => cutoff is null || (r.DateVerified ?? DateTime.MinValue) >= cutoff)
            .ToList();
        var total = results.Count;
        var valid = results.Count(r => r.Status == VerificationStatus.Valid);
        var risky = results.Count(r => r.Status == VerificationStatus.Risky);
        var invalid = results.Count(r => r.Status == VerificationStatus.Invalid);
        TotalVerifiedValid = valid;

        VerificationChartBars.Clear();
        if (total > 0)
        {
            VerificationChartBars.Add(new ChartBar { Label = "Valid", Percentage = 100.0 * valid / total, Color = GreenColor, MaxBarHeight = MiniChartHeight });
            VerificationChartBars.Add(new ChartBar { Label = "Risky", Percentage = 100.0 * risky / total, Color = AmberColor, MaxBarHeight = MiniChartHeight });
            VerificationChartBars.Add(new ChartBar { Label = "Invalid", Percentage = 100.0 * invalid / total, Color = RedColor, MaxBarHeight = MiniChartHeight });
        }
        var validRate = total == 0 ? 0 : 100.0 * valid / total;
        VerificationSummaryText = total == 0
            ? "No verifications run yet."
            : $"{total} email(s) verified, {validRate:F0}% valid.";
    }

    private void RefreshSenderCard(DateTime? cutoff)
    {
        var campaigns = _emailSender.Campaigns.Campaigns
            .Where(c => cutoff is null || c.CreatedDate >= cutoff)
            .ToList();
        TotalCampaignsRun = campaigns.Count;
        SenderTotalOpens = campaigns.Sum(c => c.OpenCount);
        SenderTotalBounces = campaigns.Sum(c => c.BounceCount);
        SenderTotalClicks = campaigns.Sum(c => c.ClickCount);
        ActiveCampaignsCount = campaigns.Count(c => c.Status == CampaignStatus.Sending);

        CampaignStatusBars.Clear();
        var total = campaigns.Count;
        if (total == 0) return;

        Dictionary<CampaignStatus, Color> statusColor = new()
        {
            [CampaignStatus.Sending] = GreenColor,
            [CampaignStatus.Paused] = AmberColor,
            [CampaignStatus.Completed] = BlueColor,
            [CampaignStatus.Draft] = GrayColor
        };
        // Bars are ordered largest first. Statuses missing from the map fall back to gray.
        foreach (var group in campaigns.GroupBy(c => c.Status).OrderByDescending(g => g.Count()))
        {
            CampaignStatusBars.Add(new ChartBar
            {
                Label = group.Key.ToString(),
                Percentage = 100.0 * group.Count() / total,
                Color = statusColor.GetValueOrDefault(group.Key, GrayColor),
                MaxBarHeight = MiniChartHeight
            });
        }
    }

    /// <summary>
    /// Hourly buckets for the 24-hour range, daily buckets otherwise. Buckets
    /// come from `CreatedDate` because the outreach layer records nothing about actual send time
    /// beyond that anchor, and truncating each day to midnight here deliberately gives every day
    /// the same definition.
    /// </summary>
    private void RefreshSendTrend(DateTime? cutoff)
    {
        var isHours = SelectedTimeRange == DashboardTimeRange.Last24Hours;
        var now = DateTime.Now;

        List<int> counts = [];
        List<string> labels = [];

        if (isHours)
        {
            // Oldest first so the most recent hour sits at the natural end of a
            // left-to-right time axis - and so an index-aligned tooltip highlights the right point.
            var hourCounts = new int[24];
            foreach (var c in _emailSender.Campaigns.Campaigns)
            {
                // Casting truncates, so each bucket is a rolling 60-minute window ending at the
                // current minute, not a clock hour. At 14:40 a campaign from 13:10 is 1.5 hours
                // ago, gets hoursAgo 1 and lands in index 22.
                var hoursAgo = (int)(now - c.CreatedDate).TotalHours;
                if (hoursAgo < 0 || hoursAgo >= 24) continue;
                hourCounts[23 - hoursAgo]++;
            }
            for (var offset = 23; offset >= 0; offset--)
            {
                // Labels are taken from now minus the offset, so at 14:40 the last bucket reads "2
                // PM" and the first reads "3 PM" of the day before.
                labels.Add(now.AddHours(-offset).ToString("h tt"));
                counts.Add(hourCounts[23 - offset]);
            }
        }
        else
        {
            // Last 7 days / Last 30 days -> that many calendar days. All time -> every campaign's
            // own day-span, capped at 30 labels so the axis stays legible; the cap deliberately
            // drops the oldest days rather than compressing a long history into illegible ticks.
            var rangeStart = cutoff?.Date ?? _emailSender.Campaigns.Campaigns
                .Select(c => c.CreatedDate.Date)
                .DefaultIfEmpty(DateTime.Today.AddDays(-29))
                .Min();
            const int maxLabels = 30;
            // Both ends are inclusive. Last 7 days gives 8 bars (cutoff day through today), and
            // Last 30 days gives 31, which the cap trims to 30.
            var dayCount = Math.Min(maxLabels, (DateTime.Today - rangeStart).Days + 1);
            // Counted back from today, so when the cap applies the oldest days fall off.
            var firstDay = DateTime.Today.AddDays(-(dayCount - 1));
            var dayCounts = new int[dayCount];

            // This loops over every campaign, not the cutoff-filtered list, and filters by whole
            // day. Campaigns from earlier on the cutoff's day appear here even though the headline
            // count leaves them out.
            foreach (var c in _emailSender.Campaigns.Campaigns)
            {
                var dayIndex = (c.CreatedDate.Date - firstDay).Days;
                if (dayIndex < 0 || dayIndex >= dayCount) continue;
                dayCounts[dayIndex]++;
            }

            for (var d = 0; d < dayCount; d++)
            {
                // Past 10 days the shorter "M/d" form is used so the labels fit.
                labels.Add(firstDay.AddDays(d).ToString(dayCount > 10 ? "M/d" : "MMM d"));
                counts.Add(dayCounts[d]);
            }
        }

        // Setting this also raises NoSendTrendData through OnHasSendTrendDataChanged.
        HasSendTrendData = counts.Any(v => v > 0);

        if (!HasSendTrendData)
        {
            // Only the series is cleared. The axes keep their last values until data returns.
            SendTrendSeries = [];
            return;
        }

        SendTrendSeries =
        [
            new LineSeries<int>
            {
                Values = counts,
                Name = "Campaigns",
                Stroke = new SolidColorPaint(SKColor.Parse("#18B368"), 2.5f),
                Fill = new LinearGradientPaint(
                    [new SKColor(0x18, 0xB3, 0x68, 0x50), new SKColor(0x18, 0xB3, 0x68, 0x00)],
                    new SKPoint(0.5f, 0), new SKPoint(0.5f, 1)),
                GeometryFill = new SolidColorPaint(SKColor.Parse("#18B368")),
                GeometryStroke = new SolidColorPaint(SKColors.White, 1.5f),
                GeometrySize = 5,
                LineSmoothness = 0.65
            }
        ];
        SendTrendXAxes =
        [
            new Axis
            {
                Labels = labels,
                TextSize = 10,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#98A2B3")),
                SeparatorsPaint = null,
                // In the past-24-hours view, consecutive hour labels can look like "every other
                // hour" with LiveCharts's default step - force every point when it fits instead.
                ForceStepToMin = labels.Count <= 24,
                MinStep = 1
            }
        ];
        SendTrendYAxes =
        [
            new Axis
            {
                TextSize = 10,
                MinLimit = 0,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#98A2B3")),
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E8F0")) { StrokeThickness = 1 }
            }
        ];
    }

    private void RefreshPipelineDonut(DateTime? cutoff)
    {
        // Threads are filtered on CreatedDate here but on LastActivityDate for the hero card, so
        // TotalDealsClosed and HeroDealsClosed can differ for the same range.
        var threads = _outreach.AllThreads
            .Where(t => cutoff is null || t.CreatedDate >= cutoff)
            .ToList();
        TotalDealsInPipeline = threads.Count;
        TotalDealsClosed = threads.Count(t => t.Status == ThreadStatus.DealDone);
        // This is always equal to TotalDealsInPipeline.
        DonutCenterTotal = threads.Count;

        Dictionary<ThreadStatus, Color> statusColor = new()
        {
            [ThreadStatus.New] = GrayColor,
            [ThreadStatus.Sent] = BlueColor,
            [ThreadStatus.Replied] = BlueColor,
            [ThreadStatus.Negotiating] = AmberColor,
            [ThreadStatus.ReadyToClose] = AmberColor,
            [ThreadStatus.DealDone] = GreenColor,
            [ThreadStatus.NotInterested] = RedColor,
            [ThreadStatus.ManualReview] = GrayColor
        };

        // The legend is cleared before the empty check, so an empty range leaves both the legend
        // and the donut blank.
        PipelineLegendItems.Clear();
        var total = threads.Count;
        if (total == 0)
        {
            PipelineDonutSeries = [];
            return;
        }

        // OrderByDescending is stable, so statuses with equal counts keep the order in which
        // GroupBy first met them.
        var groups = threads
            .GroupBy(t => t.Status)
            .OrderByDescending(g => g.Count())
            .Select(g => (Label: SplitPascalCase(g.Key.ToString()), Count: g.Count(), Color: statusColor.GetValueOrDefault(g.Key, GrayColor)))
            .ToList();

        foreach (var group in groups)
        {
            PipelineLegendItems.Add(new PipelineLegendItem
            {
                Label = group.Label,
                Count = group.Count,
                Percentage = 100.0 * group.Count / total,
                Brush = new SolidColorBrush(group.Color)
            });
        }

        PipelineDonutSeries = groups.Select(group => (ISeries)new PieSeries<int>
        {
            // One series per status, each holding a single value, so each status draws as one
            // slice with its own name and fill.
            Values = [group.Count],
            Name = group.Label,
            Fill = new SolidColorPaint(new SKColor(group.Color.R, group.Color.G, group.Color.B)),
            InnerRadius = 60,
            HoverPushout = 6
        }).ToArray();
    }

    /// <summary>
    /// A space goes before every capital except the first: "ReadyToClose" becomes "Ready To Close"
    /// and "DealDone" becomes "Deal Done".
    /// </summary>
    private static string SplitPascalCase(string value) => string.Concat(value.Select((c, i) => i > 0 && char.IsUpper(c) ? $" {c}" : c.ToString()));

    private void RefreshActivityFeed()
    {
        // Cutoff is read again here because this method also runs on its own from activity log
        // events.
        var cutoff = Cutoff;
        var items = new List<DashboardActivityItem>();

        // While a task runs, its live message goes first, stamped with the current time. It counts
        // toward the cap of 20.
        if (_activityLog.State == ActivityState.Running)
            items.Add(new DashboardActivityItem { Message = _activityLog.Message, Status = DashboardActivityStatus.Running, Timestamp = DateTime.Now });

        foreach (var entry in _activityLog.RecentEntries)
        {
            // Out-of-range entries are dropped before the cap is applied, so up to 20 in-range
            // items are shown. RecentEntries order is kept as is.
            if (cutoff is not null && entry.Timestamp < cutoff) continue;
            items.Add(new DashboardActivityItem
            {
                Message = entry.Message,
                Status = entry.State == ActivityState.Error ? DashboardActivityStatus.Failed : DashboardActivityStatus.Completed,
                Timestamp = entry.Timestamp
            });
        }

        ActivityFeed.Clear();
        foreach (var item in items.Take(MaxActivityItems))
            ActivityFeed.Add(item);
    }

    [RelayCommand]
    private void QuickNewScan() => _navigateToModule("Email Discovery");

    [RelayCommand]
    private void QuickNewCampaign()
    {
        if (!_navigateToModule("Email Sender")) return;
        _emailSender.SetTabCommand.Execute(EmailSenderTab.Campaigns);
        _emailSender.Campaigns.OpenNewCampaignWizardCommand.Execute(null);
    }

    [RelayCommand]
    private void QuickCheckInbox()
    {
        if (!_navigateToModule("Outreach & Negotiation")) return;
        _outreach.SelectApprovalTabCommand.Execute(null);
        _outreach.Approval.CheckInboxCommand.Execute(null);
    }
}
