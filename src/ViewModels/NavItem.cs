using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.ViewModels;

public partial class NavItem : ObservableObject
{
    public string Key { get; }
    public string Icon { get; }
    public bool IsAvailable { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBadge), nameof(BadgeText))]
    private bool _showAiOfflineBadge;

    // Takes precedence over the AI-offline badge.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBadge), nameof(BadgeText))]
    private bool _isLocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    private string _lockBadgeText = string.Empty;

    // The pill covers all three states: not built yet ("Soon"), locked (text from
    // LockBadgeText), or AI offline.
    public bool ShowBadge => !IsAvailable || ShowAiOfflineBadge || IsLocked;
    /// <summary>
    /// "Soon" outranks the lock text, which outranks the offline text. An unavailable item never
    /// shows its lock text, and with no flag set the text is empty while ShowBadge is false.
    /// </summary>
    public string BadgeText => !IsAvailable ? "Soon"
        : IsLocked ? LockBadgeText
        : (ShowAiOfflineBadge ? "AI Engine Offline" : string.Empty);

    public NavItem(string key, string title, string icon, bool isAvailable)
    {
        Key = key;
        _title = title;
        Icon = icon;
        IsAvailable = isAvailable;
    }
}
