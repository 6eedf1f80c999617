/*
 * AI settings: an on/off switch, an Ollama server address, model name and a timeout in seconds.
 */
namespace JALLETO.App.Models;

public class AiSettings
{
    public bool IsEnabled { get; set; } = true;

    public string OllamaUrl { get; set; } = "http://localhost:11434";

    public string ModelName { get; set; } = "llama3.1";

    public int TimeoutSeconds { get; set; } = 60;
}
