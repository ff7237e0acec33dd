using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media;

namespace TelveDor;

/// <summary>
/// Sign-in and usage meter, served by the SytaFen website: signing in gives the
/// account plans, their usage meters and billing.
/// </summary>
internal static class Cloud
{
    /// <summary>
    /// One shared client serves every call. The 15-second timeout also caps each poll in
    /// WaitForLinkAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Shared by the no-token checks and the 401 path so both read the same.
    /// </summary>
    public const string SignedOutMessage = "You're signed out. Sign in to keep using SytaFen.";

    /// <summary>One of the two meters, as a 0 to 1 fraction of its limit.</summary>
    public sealed record Limit(double Fraction, DateTime? ResetsAt)
    {
        /// <summary>Shown when the account doesn't report that limit.</summary>
        public static readonly Limit Empty = new(0, null);
    }

    /// <summary>What the account actually has: its plan and how much is left of it.</summary>
    public sealed record Info(
        string Email, string PlanName, string UsageText, DateTime PeriodEnd,
        string DashboardUrl, string Name, string State, string Message,
        Limit FiveHour, Limit Week);

    /// <summary>Fired after the overlay signs in, so an open settings window follows.</summary>
    public static event Action? SignedIn;

    /// <summary>Fired when the saved session stops working or is signed out from the website.</summary>
    public static event Action? SignedOut;

    /// <summary>Called when a server rejects the saved session.</summary>
    public static void Forget()
    {
        // Saves before raising SignedOut so handlers see the cleared token.
        Config.Current.AccountToken = "";
        Config.Current.Save();
        SignedOut?.Invoke();
    }

    /// <summary>One meter out of the account summary.</summary>
    private static Limit ToLimit(JsonElement o, string key)
    {
        // An account without this meter shows an empty bar with no reset time.
        if (!o.TryGetProperty("limits", out var limits) || !limits.TryGetProperty(key, out var l))
        {
            return Limit.Empty;
        }
        // A missing or non-numeric percent reads as 0.
        double pct = l.TryGetProperty("percent", out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetDouble() : 0;
        // resets_at is in Unix seconds. When it is absent, ResetsAt is null and Hint reads the
        // meter as not started yet.
        DateTime? reset = l.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(r.GetInt64()).LocalDateTime : null;
        // The server reports percent as 0 to 100. For example, 45 becomes 0.45, and 130 or -5
        // clamp to 1 or 0. Hint treats exactly 1 as used up.
        return new Limit(Math.Clamp(pct / 100, 0, 1), reset);
    }

    private static string Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>One payment on the account.</summary>
    public sealed record BillingPayment(
        DateTime Date, string Plan, string What, bool Yearly, int Amount, string Status, DateTime? Ends);

    /// <summary>One plan the account can be on, and what it costs there.</summary>
    public sealed record BillingPlan(
        string Code, string Name, int Monthly, int Yearly, int YearlyDiscount, bool Current, string Path);

    /// <summary>Everything the settings window shows about billing.</summary>
    public sealed record BillingInfo(
        string PlanName, string State, string Message, DateTime? Ends, string Team,
        List<BillingPayment> Payments, List<BillingPlan> Plans);

    /// <summary>The error envelope a failed request comes back in, if it has one.</summary>
    public static JsonElement? ServerError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone is needed because the element must outlive the disposed document. Invalid JSON
            // or a missing "error" property both give null.
            return doc.RootElement.GetProperty("error").Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The machine's id, hashed so the raw value is never sent.</summary>
    public static string DeviceId
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is not string id || id.Length == 0)
                {
                    return "";
                }
                // The prefix keeps the hash from matching a plain SHA-256 of the MachineGuid. The
                // result is always 64 lowercase hex characters, or "" when the value can't be
                // read.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("telvedor-win:" + id))).ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>Pulls error.message out of a JSON error response, if it has one.</summary>
    public static string? ServerMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch
        {
            return null;
        }
    }

    private static string Url(string path)
    {
        // Trailing slashes are trimmed so joining with "/" + path never gives a double slash.
        var address = Config.Current.AccountUrl.Trim().TrimEnd('/');
        // StartsWith("http") accepts both http and https. A bad address fails here, before any
        // request is sent.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
        {
            throw new OllamaException("Enter the SytaFen website address first.");
        }
        return address + "/" + path;
    }

    private static async Task<JsonElement> SendAsync(HttpRequestMessage req)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new OllamaException("Can't reach the SytaFen website. Check the address and your internet connection.");
        }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // The session ran out on the server: say so instead of the raw error.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && req.Headers.Authorization != null)
                {
                    throw new OllamaException(SignedOutMessage);
                }
                throw new OllamaException(ServerMessage(text) ?? $"SytaFen website error {(int)resp.StatusCode}.");
            }
            // A success body that isn't JSON throws JsonException to the caller. Clone keeps the
            // root usable after doc is disposed.
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.Clone();
        }
    }

    /// <summary>
    /// A missing period_end falls back to 0, the Unix epoch in local time.
    /// </summary>
    private static Info ToInfo(JsonElement o) => new(
        o.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "",
        o.TryGetProperty("plan_name", out var pn) ? pn.GetString() ?? "" : "",
        o.TryGetProperty("usage_text", out var ut) ? ut.GetString() ?? "" : "",
        DateTimeOffset.FromUnixTimeSeconds(o.TryGetProperty("period_end", out var pe) ? pe.GetInt64() : 0).LocalDateTime,
        o.TryGetProperty("dashboard_url", out var du) ? du.GetString() ?? "" : "",
        Str(o, "name"), Str(o, "state"), Str(o, "message"),
        ToLimit(o, "5h"), ToLimit(o, "week"));

    /// <summary>A limit's reset time, written so it reads in a sentence.</summary>
    public static string Clock(DateTime t) =>
        t.Date == DateTime.Today ? t.ToString("h:mm tt") : t.ToString("ddd h:mm tt");

    /// <summary>A meter's tooltip: what it is and when it comes back.</summary>
    public static string Hint(string title, Limit l)
    {
        if (l.ResetsAt is not { } reset)
        {
            return title + ": starts with your next message";
        }
        return l.Fraction >= 1
            ? $"{title}: used up, back at {Clock(reset)}"
            : $"{title}: resets at {Clock(reset)}";
    }

    /// <summary>Healthy below 80%, amber at 80, red close to the limit.</summary>
    public static Color UsageColor(double f) =>
        f >= 0.95 ? Color.FromRgb(217, 48, 37)
        : f >= 0.80 ? Color.FromRgb(227, 139, 0)
        : Color.FromRgb(47, 111, 235);

    public static async Task<string> SendCodeAsync(string email)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/auth/start"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { email }), Encoding.UTF8, "application/json"),
        };
        var o = await SendAsync(req);
        return o.TryGetProperty("message", out var m) ? m.GetString() ?? "" : $"We sent a code to {email}.";
    }

    private static string DeviceName => "Windows · " + Environment.MachineName;

    /// <summary>
    /// Emails the sign-in link. Returns the website's message and the key the overlay
    /// polls /api/v1/auth/wait with until the link is opened.
    /// </summary>
    public static async Task<(string Message, string? WaitKey)> StartSignInAsync(string email)
    {
        // This is the same endpoint as SendCodeAsync. via = true asks for a link, and device_name
        // lets the website label the session.
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/auth/start"))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { email, device_name = DeviceName, via = true }),
                Encoding.UTF8, "application/json"),
        };
        var o = await SendAsync(req);
        var msg = o.TryGetProperty("message", out var m) ? m.GetString() ?? "" : $"We sent a sign-in link to {email}.";
        // Null when the server sends no wait_key, which leaves nothing to poll.
        var wait = o.TryGetProperty("wait_key", out var k) ? k.GetString() : null;
        return (msg, wait);
    }

    /// <summary>True once the latest sign-in finished by opening its link, not by typing the code.</summary>
    public static bool LastSignInViaLink { get; private set; }

    /// <summary>
    /// Waits for the website to hand over a token, ending when it does or when the
    /// caller cancels. Connection failures are skipped rather than reported: the page
    /// they opened is what tells them how it went.
    /// </summary>
    public static async Task WaitForLinkAsync(string key, CancellationToken ct)
    {
        // Built once and reused by every poll, so DeviceId is read from the registry only once per
        // wait.
        var body = JsonSerializer.Serialize(new { key, device_name = DeviceName, device_id = DeviceId });
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/auth/wait"))
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                using var resp = await Http.SendAsync(req, ct);
                var text = await resp.Content.ReadAsStringAsync(ct);
                var code = (int)resp.StatusCode;
                // A 200 without a token means the link hasn't been opened yet, so the loop keeps
                // polling. 5xx answers fall through and are retried the same way.
                if (code == 200)
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("token", out var tok) && tok.GetString() is { Length: > 0 } token)
                    {
                        // If the caller cancelled while this response was arriving, the token is
                        // dropped unsaved, so an abandoned sign-in never signs the user in.
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        var cfg = Config.Current;
                        cfg.AccountToken = token;
                        // Keeps the previously saved email when the response lacks one.
                        cfg.AccountEmail = root.TryGetProperty("email", out var em) ? em.GetString() ?? cfg.AccountEmail : cfg.AccountEmail;
                        cfg.Save();
                        LastSignInViaLink = true;
                        SignedIn?.Invoke();
                        break;
                    }
                }
                else if (code is >= 400 and < 500)
                {
                    // Expired or already used: more waiting changes nothing.
                    throw new OllamaException(ServerMessage(text) ?? "This sign-in has expired. Send a new link.");
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Dropped or slow connection: listen again, they may still finish.
            }
            try
            {
                // Polls every 2 seconds. A cancelled delay ends the loop instead of throwing.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    public static async Task<Info> SignInAsync(string email, string code)
    {
        var body = JsonSerializer.Serialize(new { email, code, device_name = DeviceName, device_id = DeviceId });
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/auth/verify"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        var o = await SendAsync(req);
        var cfg = Config.Current;
        // A success without a token throws here, before anything is saved.
        cfg.AccountToken = o.GetProperty("token").GetString() ?? "";
        // Falls back to the email that was typed when the server doesn't echo one.
        cfg.AccountEmail = o.TryGetProperty("email", out var em) ? em.GetString() ?? email : email;
        cfg.Save();
        LastSignInViaLink = false;
        SignedIn?.Invoke();
        return ToInfo(o);
    }

    public static async Task<Info> MeAsync()
    {
        // No saved token gives the signed-out message without a network call.
        if (Config.Current.AccountToken.Length == 0)
        {
            throw new OllamaException(SignedOutMessage);
        }
        using var req = new HttpRequestMessage(HttpMethod.Get, Url("api/v1/me"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.Current.AccountToken);
        return ToInfo(await SendAsync(req));
    }

    /// <summary>
    /// Zero, negative or non-numeric values give null rather than the 1970 epoch.
    /// </summary>
    private static DateTime? When(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.GetInt64() > 0
            ? DateTimeOffset.FromUnixTimeSeconds(v.GetInt64()).LocalDateTime : null;

    private static int Num(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>The plan, its payments and the plans on offer, straight from the server.</summary>
    public static async Task<BillingInfo> BillingAsync()
    {
        if (Config.Current.AccountToken.Length == 0)
        {
            throw new OllamaException(SignedOutMessage);
        }
        using var req = new HttpRequestMessage(HttpMethod.Get, Url("api/v1/billing"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.Current.AccountToken);
        var o = await SendAsync(req);

        var plan = o.GetProperty("plan");
        var payments = new List<BillingPayment>();
        foreach (var p in o.GetProperty("payments").EnumerateArray())
        {
            payments.Add(new BillingPayment(
                When(p, "date") ?? DateTime.Now, Str(p, "plan"), Str(p, "what"),
                Str(p, "billing") == "yearly", Num(p, "amount"), Str(p, "status"), When(p, "ends")));
        }
        var plans = new List<BillingPlan>();
        foreach (var p in o.GetProperty("plans").EnumerateArray())
        {
            plans.Add(new BillingPlan(
                Str(p, "code"), Str(p, "name"), Num(p, "monthly"), Num(p, "yearly"),
                Num(p, "yearly_discount"),
                p.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.True,
                Str(p, "path")));
        }
        return new BillingInfo(Str(plan, "name"), Str(plan, "state"), Str(plan, "message"),
            When(plan, "ends"), Str(plan, "team"), payments, plans);
    }

    /// <summary>Opens a page of the signed-in account on the website.</summary>
    public static async Task OpenWebsiteAsync(string path)
    {
        if (Config.Current.AccountToken.Length == 0)
        {
            throw new OllamaException(SignedOutMessage);
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/web-link"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { path }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.Current.AccountToken);
        var o = await SendAsync(req);
        var url = Str(o, "url");
        // Only a URL starting with http is handed to the shell. Anything else, including "", does
        // nothing.
        if (url.StartsWith("http"))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>Signs the token out on the website and forgets it locally.</summary>
    public static async Task SignOutAsync()
    {
        var cfg = Config.Current;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/logout"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cfg.AccountToken);
            using var resp = await Http.SendAsync(req);
        }
        catch
        {
            // Forgetting locally is what matters if the site is unreachable.
        }
        // Runs whether or not the logout request succeeded. The response status is never checked.
        Forget();
    }
}
