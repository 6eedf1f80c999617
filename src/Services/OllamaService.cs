/*
 * Talks to a local Ollama HTTP server. CheckStatusAsync reads the installed model list from
 * /api/tags, and GenerateAsync posts one non-streaming prompt to /api/generate. Both calls build
 * their URL from the configured base with trailing slashes removed and share one HttpClient whose
 * timeout is fixed when the service is constructed. Every failure is turned into a status value or
 * a null result instead of an exception. The private nested classes mirror the JSON shapes that
 * are sent and received.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>Reports whether Ollama is up and whether the configured text model is pulled.</summary>
public record OllamaStatus(bool IsRunning, bool ModelAvailable, IReadOnlyList<string> AvailableModels, string Message);

/// <summary>
/// Local-AI client for the Ollama HTTP API. Every call is wrapped so a missing or broken Ollama instance never throws into the app.
/// </summary>
public class OllamaService
{
    private readonly HttpClient _client;
    private readonly AiSettings _settings;

    /// <summary>
    /// The explicit JsonPropertyName attributes on the nested classes take precedence over this
    /// camel-case policy, so the wire names come from those attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public OllamaService(AiSettings settings)
    {
        _settings = settings;
        // The timeout is never below 10 seconds. For example, TimeoutSeconds 3 becomes 10 seconds,
        // and 60 stays 60. It covers both the status check and generation.
        _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(10, settings.TimeoutSeconds))
        };
    }

    /// <summary>Checks that Ollama is reachable and that the configured model has been pulled.</summary>
    public async Task<OllamaStatus> CheckStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var tagsJson = await _client.GetStringAsync(_settings.OllamaUrl.TrimEnd('/') + "/api/tags", ct).ConfigureAwait(false);
            var tags = JsonSerializer.Deserialize<TagsResponse>(tagsJson, JsonOptions);
            var models = tags?.Models?.Select(m => m.Name).ToList() ?? new List<string>();
            // Matches are case-insensitive, either exact or the configured name followed by a
            // colon and a tag. For example, with ModelName "llama3", both "llama3" and
            // "llama3:latest" match, but "llama3.1" does not.
            var available = models.Any(n => MatchesModel(n));
            // Zero models is tested before availability so an empty server gets its own message;
            // in that case available is already false.
            if (models.Count == 0)
            {
                return new OllamaStatus(true, false, models,
                    $"Ollama is running, but no models are pulled yet. Run: ollama pull {_settings.ModelName}");
            }
            if (!available)
            {
                return new OllamaStatus(true, false, models,
                    $"Ollama is running, but model '{_settings.ModelName}' isn't pulled. Run: ollama pull {_settings.ModelName}");
            }
            return new OllamaStatus(true, true, models, $"Connected — {_settings.ModelName} ready.");
        }
        catch (Exception ex)
        {
            // This catch covers unreachable hosts, timeouts, non-success status codes thrown by
            // GetStringAsync, malformed JSON and cancellation, and all of them are reported as not
            // running.
            return new OllamaStatus(false, false, Array.Empty<string>(),
                $"Ollama not reachable at {_settings.OllamaUrl} ({ex.Message})");
        }
    }

    /// <summary>Sends a prompt to the configured model and returns the model's text, or null if Ollama is unavailable.
    /// <paramref name="temperature"/> / <paramref name="seed"/> are optional per-call overrides.</summary>
    public async Task<string?> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken ct,
        double? temperature = null, int? seed = null)
    {
        try
        {
            var request = new GenerateRequest
            {
                Model = _settings.ModelName,
                System = systemPrompt,
                Prompt = userPrompt,
                Stream = false,
                Options = (temperature.HasValue || seed.HasValue)
                    ? new OllamaOptions { Temperature = temperature ?? 0.9, Seed = seed }
                    : null,
            };
            var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await _client.PostAsync(_settings.OllamaUrl.TrimEnd('/') + "/api/generate", content, ct).ConfigureAwait(false);
            // A non-success status returns null without reading the body.
            if (!response.IsSuccessStatusCode) return null;
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<GenerateResponse>(raw, JsonOptions);
            // The text is trimmed. The result is null when the body lacks a "response" field.
            return parsed?.Response?.Trim();
        }
        catch
        {
            // Cancellation lands here too, so callers get null and cannot tell a cancel from a
            // failure.
            return null;
        }
    }

    /// <summary>True if an installed model tag matches our configured model (exact name or same family with a tag suffix).</summary>
    private bool MatchesModel(string installedName) =>
        installedName.Equals(_settings.ModelName, StringComparison.OrdinalIgnoreCase) ||
        installedName.StartsWith(_settings.ModelName + ":", StringComparison.OrdinalIgnoreCase);

    private class TagsResponse
    {
        [JsonPropertyName("models")]
        public List<TagModel>? Models { get; set; }
    }

    private class TagModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    private class GenerateRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;
        [JsonPropertyName("system")]
        public string System { get; set; } = string.Empty;
        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = string.Empty;
        /// <summary>
        /// Stream is false, so the server answers with a single JSON object that GenerateResponse
        /// can parse in one pass.
        /// </summary>
        [JsonPropertyName("stream")]
        public bool Stream { get; set; }
        [JsonPropertyName("options")]
        public OllamaOptions? Options { get; set; }
    }

    private class OllamaOptions
    {
        [JsonPropertyName("temperature")]
        public double? Temperature { get; set; }
        [JsonPropertyName("seed")]
        public int? Seed { get; set; }
    }

    private class GenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
