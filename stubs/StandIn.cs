// Stand-in, not the real server: the web host shared by the Ollama and account stand-ins,
// so each starts on a loopback address and tells where it listens.
using System.Text.Json;

namespace Stubs;

public abstract class StandIn : IAsyncDisposable
{
    protected readonly WebApplication App;

    protected StandIn(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        App = builder.Build();
    }

    /// <summary>Where it listens, with the port it got when asked for port 0.</summary>
    public string Url { get; private set; } = "";

    protected async Task StartAsync()
    {
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public Task WaitForShutdownAsync() => App.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => App.DisposeAsync();

    /// <summary>
    /// The answer to a chat: what the last user turn asks for, tidied into a sentence. A writing
    /// turn asks for the text after "User input:", a reply turn for the idea after "My idea:"
    /// (with no idea, a reply to the received message), and anything else for the whole turn.
    /// </summary>
    public static string Answer(JsonElement messages)
    {
        string turn = messages.EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        if (Part(turn, "User input:") is { } input) return Tidy(input);
        if (Part(turn, "My idea:") is not { } idea) return Tidy(turn);
        if (!idea.StartsWith("(none")) return Tidy(idea);
        string message = Part(turn, "Received message:") ?? "";
        return $"About \"{Tidy(message.Split('\n')[0]).TrimEnd('.', '?', '!')}\": I'll check and get back to you.";
    }

    /// <summary>The text after a label, up to the next blank line.</summary>
    static string? Part(string turn, string label)
    {
        int at = turn.IndexOf(label, StringComparison.Ordinal);
        if (at < 0) return null;
        string rest = turn[(at + label.Length)..];
        int end = rest.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? rest : rest[..end]).Trim();
    }

    /// <summary>One line, a capital first letter and an ending stop.</summary>
    static string Tidy(string text)
    {
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length == 0) return "";
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return ".!?।".Contains(text[^1]) ? text : text + ".";
    }

    /// <summary>The answer a few characters at a time, never splitting a surrogate pair.</summary>
    public static IEnumerable<string> Pieces(string answer)
    {
        for (int i = 0; i < answer.Length;)
        {
            int n = Math.Min(4, answer.Length - i);
            if (i + n < answer.Length && char.IsHighSurrogate(answer[i + n - 1])) n++;
            yield return answer.Substring(i, n);
            i += n;
        }
    }
}
