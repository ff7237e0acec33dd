// Stand-in, not the real server: a small Ollama for trying and testing EkushAi without one.
// It serves the routes OllamaClient calls (/api/version, /api/tags, /api/chat) and answers a
// chat with the request tidied into a sentence (StandIn.Answer), streamed as Ollama streams.
using System.Text.Json;

namespace Stubs;

public sealed class OllamaStandIn : StandIn
{
    readonly string[] models;

    OllamaStandIn(string url, string[] models) : base(url)
    {
        this.models = models;
        App.MapGet("/api/version", () => new { version = "0.0.0-stand-in" });
        App.MapGet("/api/tags", () => new { models = this.models.Select(name => new { name }) });
        App.MapPost("/api/chat", ChatAsync);
    }

    /// <summary>Starts on url with these models installed (gemma3:12b when none are given).</summary>
    public static async Task<OllamaStandIn> StartAsync(string url, params string[] models)
    {
        var ollama = new OllamaStandIn(url, models.Length > 0 ? models : ["gemma3:12b"]);
        await ollama.StartAsync();
        return ollama;
    }

    async Task ChatAsync(HttpContext http)
    {
        using var doc = await JsonDocument.ParseAsync(http.Request.Body);
        var body = doc.RootElement;
        string model = body.GetProperty("model").GetString() ?? "";
        if (!models.Contains(model))
        {
            http.Response.StatusCode = 404;
            await http.Response.WriteAsJsonAsync(new { error = $"model \"{model}\" not found, try pulling it first" });
            return;
        }
        string answer = Answer(body.GetProperty("messages"));
        // Ollama streams unless the request says "stream": false.
        if (body.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.False)
        {
            await http.Response.WriteAsJsonAsync(new { model, message = new { role = "assistant", content = answer }, done = true });
            return;
        }
        http.Response.ContentType = "application/x-ndjson";
        foreach (var piece in Pieces(answer))
        {
            await http.Response.WriteAsync(JsonSerializer.Serialize(
                new { model, message = new { role = "assistant", content = piece }, done = false }) + "\n");
            await http.Response.Body.FlushAsync();
        }
        await http.Response.WriteAsync(JsonSerializer.Serialize(new { model, done = true }) + "\n");
    }
}
