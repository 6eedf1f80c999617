// Stand-in for Ollama, the local AI model server that NegotiationEngine (through OllamaService)
// asks for reply drafts. It answers Ollama's two calls the app makes, under the path prefix /ollama:
//   GET  /ollama/api/tags      lists the configured model (setting "Ollama:Model", default llama3.1)
//   POST /ollama/api/generate  {model,system,prompt,stream:false,options} -> {response}, where response
//                              is "CLASSIFICATION: <label>", a blank line, then a reply body built
//                              from the prompt (the publisher's reply and the situation it names).
// Point AiSettings.OllamaUrl (Settings > AI Engine) at http://127.0.0.1:<port>/ollama.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JALLETO.Stubs;

public static class OllamaStub
{
    private static readonly Regex Website = new(@"^Website:\s*(.+)$", RegexOptions.Multiline);
    private static readonly Regex LatestReply = new("Publisher's latest reply:\\s*\"\"\"\\s*(.*?)\\s*\"\"\"", RegexOptions.Singleline);
    private static readonly Regex Proposing = new(@"proposing \$(\d+(?:\.\d+)?)");
    private static readonly Regex Price = new(@"\$\s?\d|\d\s?(?:USD|usd|dollars)");

    public static WebApplication MapOllamaStub(this WebApplication app)
    {
        var model = app.Configuration["Ollama:Model"] ?? "llama3.1";
        var ollama = app.MapGroup("/ollama/api");

        ollama.MapGet("/tags", () => Results.Json(new
        {
            models = new[] { new { name = model + ":latest", model = model + ":latest", modified_at = DateTime.UtcNow } }
        }));

        ollama.MapPost("/generate", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var root = doc.RootElement;
            var prompt = root.TryGetProperty("prompt", out var p) ? p.GetString() ?? "" : "";
            var requested = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            // Ollama answers 404 for a model that is not pulled.
            if (requested != model && requested != model + ":latest")
                return Results.Json(new { error = $"model '{requested}' not found" }, statusCode: 404);

            return Results.Json(new { model = requested, created_at = DateTime.UtcNow, response = Draft(prompt), done = true });
        });

        return app;
    }

    /// <summary>Labels the publisher's reply and writes the reply the prompt's situation asks for.</summary>
    private static string Draft(string prompt)
    {
        var site = Website.Match(prompt) is { Success: true } w ? w.Groups[1].Value.Trim() : "your site";
        var reply = LatestReply.Match(prompt) is { Success: true } r ? r.Groups[1].Value : prompt;
        var lower = reply.ToLowerInvariant();

        var label = lower.Contains("not interested") || lower.Contains("no thanks") || lower.Contains("final price") ? "rejected"
            : lower.Contains("agreed") || lower.Contains("sounds good") || lower.Contains("go ahead") ? "accepted"
            : Price.IsMatch(reply) ? "countered"
            : reply.Contains('?') ? "question"
            : "other";

        string body;
        if (Proposing.Match(prompt) is { Success: true } offer)
            body = $"Thanks for getting back to me about {site}. I place posts with you regularly, so would ${offer.Groups[1].Value} work for this one?";
        else if (prompt.Contains("rounds are exhausted"))
            body = $"Thanks for your patience on {site}. Let me check a couple of things here and come back to you shortly.";
        else if (label == "accepted")
            body = $"Great, thank you. I'll send the article for {site} over shortly.";
        else if (label == "rejected")
            body = "Understood, thanks for your time and all the best.";
        else
            body = $"Thanks for your reply. What would your rate be for a guest post on {site}?";

        return $"CLASSIFICATION: {label}\n\nHi,\n\n{body}\n\nBest regards,";
    }
}
