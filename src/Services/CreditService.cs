/*
 * Holds the signed-in user's credit balance and plan as observable properties for UI binding. It
 * also wraps LicensingService calls that start and end billable runs, consume credits and refresh
 * the balance, each using the session token passed to the constructor. Each of these calls
 * swallows exceptions: StartRunAsync and ConsumeAsync report failure as null or false, and the
 * others leave state unchanged.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

public partial class CreditService : ObservableObject
{
    private readonly LicensingService _licensing;
    private readonly string _sessionToken;

    public string Email { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceDisplay))]
    [NotifyPropertyChangedFor(nameof(HasCredits))]
    private decimal _creditsBalance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceDisplay))]
    [NotifyPropertyChangedFor(nameof(PlanLabel))]
    [NotifyPropertyChangedFor(nameof(IsPaid))]
    private string _plan;

    /// <summary>
    /// No method here assigns this limit; it only feeds BalanceDisplay and the reset message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceDisplay))]
    [NotifyPropertyChangedFor(nameof(FreeDailyResetMessage))]
    private int _freeDailyLimit = 300;

    public CreditService(LicensingService licensing, string sessionToken, string email, decimal initialBalance, string initialPlan)
    {
        _licensing = licensing;
        _sessionToken = sessionToken;
        Email = email;
        _creditsBalance = initialBalance;
        _plan = initialPlan;
    }

    public bool HasCredits => CreditsBalance > 0;

    /// <summary>
    /// Free plans show the balance over the limit, so 120.5 credits with a limit of 300 gives
    /// "120.5/300". The 0.# format drops a zero fraction and rounds to one decimal.
    /// </summary>
    public string BalanceDisplay => IsPaid ? $"{CreditsBalance:0.#}" : $"{CreditsBalance:0.#}/{FreeDailyLimit}";

    public string FreeDailyResetMessage => $"Free plan resets to {FreeDailyLimit} credits every day. Manual top-ups (or an upgrade to Pro) are handled by the WelriTec team until in-app billing arrives.";

    /// <summary>
    /// Exact, case-sensitive comparison; any other plan string counts as Free.
    /// </summary>
    public bool IsPaid => Plan == "paid";

    public string PlanLabel => IsPaid ? "Pro" : "Free";

    /// <summary>Creates a billable run. Returns null when the server rejects (e.g. insufficient credits).</summary>
    public async Task<int?> StartRunAsync(string module)
    {
        try
        {
            var result = await _licensing.StartRunAsync(_sessionToken, module, CancellationToken.None);
            // A null response and Success false both give null, so callers cannot tell a rejection
            // from a failed call.
            return result?.Success == true ? result.RunId : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task EndRunAsync(int? runId, object? results)
    {
        // A null id, as returned by a failed StartRunAsync, makes this call do nothing.
        if (runId is null)
        {
            return;
        }

        try
        {
            await _licensing.EndRunAsync(_sessionToken, runId.Value, results, CancellationToken.None);
        }
        catch
        {
            // Failures are ignored.
        }
    }

    /// <summary>Returns false when the server rejects the charge or the call fails; callers should abort.</summary>
    public async Task<bool> ConsumeAsync(string reason, int? runId = null)
    {
        try
        {
            var result = await _licensing.ConsumeCreditAsync(_sessionToken, reason, runId, CancellationToken.None);
            if (result is null)
            {
                return false;
            }

            // The balance takes the server's figure even when the charge is rejected.
            CreditsBalance = result.Balance;
            return result.Success;
        }
        catch
        {
            return false;
        }
    }

    public async Task RefreshAsync()
    {
        try
        {
            var balance = await _licensing.GetBalanceAsync(_sessionToken, CancellationToken.None);
            if (balance is null)
            {
                return;
            }

            CreditsBalance = balance.CreditsBalance;
            // A null plan from the server keeps the current plan.
            Plan = balance.Plan ?? Plan;
        }
        catch
        {
            // Non-fatal; UI keeps the last known balance.
        }
    }
}
