/*
 * Polls the licensing service every 20 seconds once Start is called. Each valid response copies
 * the credit balance and plan into CreditService. After three invalid or null checks in a row, it
 * stops the timer and raises SessionInvalidated once. Exceptions are swallowed and neither count
 * toward nor reset the invalid streak.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using JALLETO.App.Models;

namespace JALLETO.App.Services
{
    public class SessionMonitor
    {
        private readonly LicensingService _licensing;
        private readonly CreditService _creditService;
        private readonly string _sessionToken;
        private readonly DispatcherTimer _timer;
        private bool _checking;
        private int _consecutiveInvalid;

        public event Action? SessionInvalidated;

        public SessionMonitor(LicensingService licensing, CreditService creditService, string sessionToken)
        {
            _licensing = licensing;
            _creditService = creditService;
            _sessionToken = sessionToken;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            // The timer is only created here and does not run until Start is called.
            _timer.Tick += async (_, _) => await TickAsync();
        }

        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();

        private async Task TickAsync()
        {
            if (_checking) return;
            _checking = true;

            try
            {
                var response = await _licensing.CheckSessionAsync(_sessionToken, CancellationToken.None);
                if (response is null || !response.Valid)
                {
                    _consecutiveInvalid++;
                    // Any valid reply in between resets the count. For example, invalid, invalid,
                    // valid, invalid leaves the count at 1.
                    if (_consecutiveInvalid >= 3)
                    {
                        _timer.Stop();
                        SessionInvalidated?.Invoke();
                    }
                    return;
                }

                _consecutiveInvalid = 0;
                _creditService.CreditsBalance = response.CreditsBalance;
                // A null plan in the response keeps the previously known plan.
                _creditService.Plan = response.Plan ?? _creditService.Plan;
            }
            catch { }
            finally { _checking = false; }
        }
    }
}
