namespace JALLETO.App.Models;

/// <summary>
/// Tab selector within the Site Request Allocator module.
/// </summary>
public enum SiteAllocatorTab
{
    /// <summary>Tab 1: site intake/inventory editor (persistent source of truth).</summary>
    Sites,

    /// <summary>Tab 2: daily-request allocator (uses the inventory from Tab 1).</summary>
    DailyRequest,
}
