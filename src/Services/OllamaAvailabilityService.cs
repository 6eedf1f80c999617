using System.Windows.Threading;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Periodically confirms the local Ollama model is still reachable and loaded,
/// firing once on start and then every 30 seconds. When availability flips,
/// <see cref="AvailabilityChanged"/> fires with the new state.
/// </summary>
public class OllamaAvailabilityService
{
    private readonly AiSettings _aiSettings;
    private readonly DispatcherTimer _timer;
    private bool _checking;

    public event Action<bool>? AvailabilityChanged;

    /// <summary>Defaults to assuming available until a check proves otherwise.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    public OllamaAvailabilityService(AiSettings aiSettings)
    {
        _aiSettings = aiSettings;
        // The timer ticks on the dispatcher of the constructing thread, and CheckAsync resumes
        // there after await, so _checking needs no locking and AvailabilityChanged fires on that
        // thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
        _ = CheckAsync();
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
            bool available;
            if (!_aiSettings.IsEnabled)
            {
                // AI not configured — treat as available.
                available = true;
            }
            else
            {
                // A new client per check picks up changed AI settings. A check over 8 s throws and
                // counts as unavailable.
                var ollama = new OllamaService(_aiSettings);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var status = await ollama.CheckStatusAsync(cts.Token);
                available = status is { IsRunning: true, ModelAvailable: true };
            }

            SetAvailable(available);
        }
        catch
        {
            SetAvailable(false);
        }
        finally
        {
            _checking = false;
        }
    }

    private void SetAvailable(bool available)
    {
        // Fires only on a flip. IsAvailable starts true, so the first event comes only from a
        // failed check.
        if (available == IsAvailable)
        {
            return;
        }

        IsAvailable = available;
        AvailabilityChanged?.Invoke(available);
    }
}
