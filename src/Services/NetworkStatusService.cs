/*
 * Tracks internet reachability by pinging a fixed address on a 12-second timer and on every
 * network availability change, storing the result and raising StatusChanged. Both triggers run
 * CheckAsync fire-and-forget, and the _checking flag drops a trigger that arrives while a ping is
 * in flight.
 */
using System.Net.NetworkInformation;

namespace JALLETO.App.Services;

/// <summary>
/// Detects internet reachability via an ICMP ping to 8.8.8.8 every 12 seconds
/// and whenever network availability changes.
/// </summary>
public class NetworkStatusService : IDisposable
{
    private readonly Timer _timer;
    private readonly NetworkAvailabilityChangedEventHandler _availabilityChanged;
    private volatile bool _checking;

    public event Action<bool, long?>? StatusChanged;

    public bool IsConnected { get; private set; }

    public long? LatencyMs { get; private set; }

    public NetworkStatusService()
    {
        _availabilityChanged = (_, _) => _ = CheckAsync();
        NetworkChange.NetworkAvailabilityChanged += _availabilityChanged;
        // TimeSpan.Zero runs the first check immediately, so IsConnected starts false until that
        // ping completes.
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(12));
    }

    private async Task CheckAsync()
    {
        if (_checking)
        {
            return;
        }

        _checking = true;
        try
        {
            long? latency = null;
            bool connected;
            try
            {
                using var ping = new Ping();
                // Waits up to 3000 ms; a timeout gives a non-success status, and exceptions are
                // treated as disconnected.
                var reply = await ping.SendPingAsync("8.8.8.8", 3000).ConfigureAwait(false);
                connected = reply.Status == IPStatus.Success;
                if (connected)
                {
                    latency = reply.RoundtripTime;
                }
            }
            catch
            {
                connected = false;
            }

            IsConnected = connected;
            LatencyMs = latency;
            // Raised after every check, even if nothing changed, and from a background thread, so
            // UI subscribers may need to marshal to the UI thread.
            StatusChanged?.Invoke(IsConnected, LatencyMs);
        }
        finally
        {
            _checking = false;
        }
    }

    public void Dispose()
    {
        // The event is static, so the handler is removed here or it keeps this instance alive.
        NetworkChange.NetworkAvailabilityChanged -= _availabilityChanged;
        _timer.Dispose();
    }
}
