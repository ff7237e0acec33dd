/*
 * Sends chat requests to a cloud AI through an OpenAI-compatible streaming endpoint and passes
 * each text piece from the server-sent "data:" lines to a callback. Three factory properties build
 * a fresh CloudClient from Config.Current on each read, each with its own chat URL, key and a
 * cheap GET request for reachability checks. AI picks one of them from Config.Current.Provider and
 * falls back to OllamaClient for any other value. Failures surface as OllamaException, with
 * PlanException for an account without a plan so callers can offer a buy page.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelveDor;

/// <summary>
/// A cloud AI behind the OpenAI-style chat API Gemini and Grok both speak.
/// </summary>
internal sealed class CloudClient
{
    /// <summary>
    /// One client shared by every instance; the five-minute timeout leaves room for long streamed
    /// replies, while reachability checks stop themselves after five seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly string chatUrl;
    private readonly string key;
    private readonly string model;
    /// <summary>
    /// A factory rather than a stored message because an HttpRequestMessage can be sent only once,
    /// so each IsReachableAsync call builds a new one.
    /// </summary>
    private readonly Func<HttpRequestMessage> checkRequest;   // no generation cost

    public string Name { get; }

    private CloudClient(string name, string chatUrl, string key, string model,
                        Func<HttpRequestMessage> checkRequest)
    {
        Name = name;
        this.chatUrl = chatUrl;
        this.key = key.Trim();
        this.model = model;
        this.checkRequest = checkRequest;
    }

    public static CloudClient Gemini
    {
        get
        {
            // Settings are read on every access, so a changed key or model applies to the next
            // request without rebuilding anything.
            var c = Config.Current;
            string key = c.GeminiKey.Trim();
            return new CloudClient(
                "Gemini",
                "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions",
                key,
                c.GeminiModel,
                () => new HttpRequestMessage(HttpMethod.Get,
                        "https://generativelanguage.googleapis.com/v1beta/models/" + c.GeminiModel)
                    { Headers = { { "x-goog-api-key", key } } });
        }
    }

    public static CloudClient Account
    {
        get
        {
            var c = Config.Current;
            string baseUrl = c.AccountUrl.TrimEnd('/') + "/";
            string token = c.AccountToken.Trim();
            return new CloudClient(
                "SytaFen",
                baseUrl + "v1/chat/completions",
                token,
                "telvedor",
                () => new HttpRequestMessage(HttpMethod.Get, baseUrl + "api/v1/me")
                    { Headers = { { "Authorization", "Bearer " + token } } });
        }
    }

    /// <summary>
    /// Account-only behaviour hinges on this display name matching the one passed in Account.
    /// </summary>
    private bool IsAccount => Name == "SytaFen";

    public static CloudClient Grok
    {
        get
        {
            var c = Config.Current;
            string key = c.GrokKey.Trim();
            return new CloudClient(
                "Grok",
                "https://api.x.ai/v1/chat/completions",
                key,
                c.GrokModel,
                () => new HttpRequestMessage(HttpMethod.Get, "https://api.x.ai/v1/models")
                    { Headers = { { "Authorization", "Bearer " + key } } });
        }
    }

    public async Task<bool> IsReachableAsync()
    {
        // An empty key reports unreachable without touching the network.
        if (key.Length == 0) return false;
        try
        {
            using var req = checkRequest();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var r = await Http.SendAsync(req, cts.Token);
            return r.IsSuccessStatusCode;   // 401/403 = wrong key, 429 = out of credit
        }
        catch { return false; }
    }

    public async Task StreamAsync(List<object> messages, Action<string> onToken,
                                  CancellationToken ct, string kind = "rewrite")
    {
        // A missing key fails before any request; account users get the shared signed-out text
        // instead of a key hint.
        if (key.Length == 0)
            throw new OllamaException(IsAccount
                ? Cloud.SignedOutMessage
                : $"No {Name} API key set. Add one in Settings.");
        // An empty AccountUrl yields "/v1/chat/completions", which is not an absolute URI, so it
        // is stopped here.
        if (IsAccount && !Uri.TryCreate(chatUrl, UriKind.Absolute, out _))
            throw new OllamaException("Enter the SytaFen website address in Settings.");

        // The anonymous object's member names become the JSON keys model, stream, temperature and
        // messages.
        var body = new { model, stream = true, temperature = 0.3, messages };
        using var req = new HttpRequestMessage(HttpMethod.Post, chatUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        req.Headers.Add("Authorization", "Bearer " + key);
        if (IsAccount) req.Headers.Add("X-TelveDor-Kind", kind);

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
            // while tokens keep coming. Only HttpRequestException is mapped to the no-connection
            // message; cancellation through ct passes through unchanged.
            resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException)
        {
            throw new OllamaException($"No internet connection. Can't reach {Name}.");
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                string msg = await resp.Content.ReadAsStringAsync(ct);
                int code = (int)resp.StatusCode;
                if (IsAccount)
                {
                    // These codes mean "no plan" — send the user to buy one
                    // rather than a bare error box. Keep the message our server
                    // wrote; it knows their country.
                    if (code is 401) throw new OllamaException(Cloud.SignedOutMessage);
                    // Only a 402 whose JSON body has code "no_plan" becomes PlanException; any
                    // other 402 falls through to the generic message below. A missing buy_url
                    // falls back to the account site's /dashboard page.
                    if (code is 402 && Cloud.ServerError(msg) is { } e && e.TryGetProperty("code", out var pc)
                                  && pc.GetString() == "no_plan")
                    {
                        string? buy = e.TryGetProperty("buy_url", out var u) ? u.GetString() : null;
                        throw new PlanException(
                            e.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "Buy a plan to keep using SytaFen.",
                            string.IsNullOrEmpty(buy) ? Config.Current.AccountUrl.TrimEnd('/') + "/dashboard" : buy);
                    }
                    throw new OllamaException(Cloud.ServerMessage(msg) ?? $"SytaFen error {code}. Try again.");
                }
                // Order matters: the 403 "credits" check must run before the general 401/403
                // check, or an out-of-credit account would be reported as a bad key.
                if (code == 429)
                    throw new OllamaException($"{Name} rate limit reached. Try again in a minute, or choose another AI.");
                if (code == 403 && msg.Contains("credits"))
                    throw new OllamaException($"Your {Name} account has no credits. Add credits at console.x.ai, or choose another AI from the menu.");
                if (code is 401 or 403 || (code == 400 && msg.Contains("API key")))
                    throw new OllamaException($"The {Name} API key isn't working. Check it in Settings.");
                // The response body is cut to at most 200 characters so a large error page stays
                // readable.
                throw new OllamaException($"{Name} error {code}: {msg[..Math.Min(msg.Length, 200)]}");
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            string? line;
            // Blank separators and any line not starting with "data:" are skipped, and "[DONE]"
            // ends the loop. For example, data: {"choices":[{"delta":{"content":"Hi"}}]} calls
            // onToken("Hi"). Unparsable JSON and chunks whose content is absent or not a string,
            // such as role-only deltas, are skipped.
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                if (!line.StartsWith("data:")) continue;
                string data = line[5..].Trim();
                if (data == "[DONE]") break;
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(data);
                }
                catch (JsonException) { continue; }
                using (doc)
                {
                    if (doc.RootElement.TryGetProperty("choices", out var ch) && ch.GetArrayLength() > 0 &&
                        ch[0].TryGetProperty("delta", out var delta) &&
                        delta.TryGetProperty("content", out var piece) &&
                        piece.ValueKind == JsonValueKind.String)
                        onToken(piece.GetString() ?? "");
                }
            }
        }
    }
}

/// <summary>
/// The account has no plan: the server's message, and where to buy one.
/// </summary>
internal sealed class PlanException(string message, string buyUrl) : OllamaException(message)
{
    /// <summary>
    /// Never empty when built in StreamAsync: it holds either the server's buy_url or the dashboard
    /// fallback.
    /// </summary>
    public string BuyUrl { get; } = buyUrl;
}

/// <summary>
/// Routes an AI request to whichever engine the user has picked. Call sites
/// don't know or care which one answers.
/// </summary>
internal static class AI
{
    /// <summary>
    /// Each read builds a new client from current settings; StreamAsync and IsReachableAsync read
    /// it once through the pattern match.
    /// </summary>
    private static CloudClient? Cloud => Config.Current.Provider switch
    {
        "gemini" => CloudClient.Gemini,
        "grok"   => CloudClient.Grok,
        "account" => CloudClient.Account,
        _        => null
    };

    /// <summary>
    /// The Ollama path takes no kind, so the header only reaches the account server.
    /// </summary>
    public static Task StreamAsync(List<object> messages, Action<string> onToken,
                                   CancellationToken ct, string kind = "rewrite")
        => Cloud is { } c ? c.StreamAsync(messages, onToken, ct, kind)
                          : OllamaClient.StreamAsync(messages, onToken, ct);

    public static void WarmUp()
    {
        // Warm-up applies only to the local engine; cloud providers need none.
        if (Cloud == null) OllamaClient.WarmUp();
    }

    public static Task<bool> IsReachableAsync()
        => Cloud is { } c ? c.IsReachableAsync() : OllamaClient.IsReachableAsync();

    /// <summary>
    /// The provider keys mirror the Cloud switch above; any other value names the local server,
    /// matching the Ollama fallback.
    /// </summary>
    public static string PlaceName => Config.Current.Provider switch
    {
        "gemini" => "Gemini",
        "grok" => "Grok",
        "account" => "SytaFen",
        _ => "Office server"
    };
}
