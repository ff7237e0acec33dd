// Stand-in, not the real website: a small SytaFen account service for trying and testing
// EkushAi without it. Sign-in by emailed code or link (the "email" is printed, and kept for a
// test to read), the account and its meters, billing, and the OpenAI-style chat. It is also the
// billing service, so every account is unpaid: only a test's own call (SetPlan) gives one a plan.
using System.Security.Cryptography;

namespace Stubs;

public sealed class AccountStandIn : StandIn
{
    public sealed record Mail(string Code, string? Link);

    sealed record Plan(string Code, string Name, int Monthly, int Yearly, int FiveHourRequests, int WeekRequests);

    static readonly Plan[] Plans = [new("basic", "Basic", 300, 3000, 40, 400), new("pro", "Pro", 700, 7000, 150, 1500)];

    sealed class Account(string email)
    {
        public string Email { get; } = email;
        public Plan? Plan;
        public DateTimeOffset PlanEnds;
        public readonly List<DateTimeOffset> Uses = [];
        public readonly List<object> Payments = [];
    }

    sealed class Wait(string email)
    {
        public string Email { get; } = email;
        public bool Signed;
    }

    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Mail> mail = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> codes = new(StringComparer.OrdinalIgnoreCase);   // email → unused code
    readonly Dictionary<string, Wait> waits = [];        // wait key → sign-in waiting for its link
    readonly Dictionary<string, string> links = [];      // link key → wait key
    readonly Dictionary<string, string> tokens = [];     // bearer token → email

    public record StartRequest(string? Email, string? Device_name, bool? Via);
    public record VerifyRequest(string? Email, string? Code);
    public record WaitRequest(string? Key);
    public record WebLinkRequest(string? Path);

    AccountStandIn(string url) : base(url)
    {
        App.MapPost("/api/v1/auth/start", (StartRequest r, HttpRequest http) => StartSignIn(r, Site(http)));
        App.MapPost("/api/v1/auth/verify", (VerifyRequest r, HttpRequest http) => Verify(r, Site(http)));
        App.MapGet("/link/{key}", OpenLink);
        App.MapPost("/api/v1/auth/wait", WaitForLink);
        App.MapGet("/api/v1/me", (HttpRequest http) => Signed(http, a => Results.Json(Me(a, Site(http)))));
        App.MapGet("/api/v1/billing", (HttpRequest http) => Signed(http, a => Results.Json(Billing(a))));
        App.MapPost("/api/v1/web-link", (WebLinkRequest r, HttpRequest http) => Signed(http, _ =>
            Results.Json(new { url = Site(http) + "/" + (r.Path ?? "").TrimStart('/') })));
        App.MapPost("/api/v1/logout", (HttpRequest http) => Signed(http, _ =>
        {
            lock (gate) tokens.Remove(Token(http));
            return Results.Json(new { });
        }));
        App.MapPost("/v1/chat/completions", ChatAsync);
    }

    public static async Task<AccountStandIn> StartAsync(string url)
    {
        var site = new AccountStandIn(url);
        await site.StartAsync();
        return site;
    }

    /// <summary>The last sign-in email sent to this address.</summary>
    public Mail LastMail(string email)
    {
        lock (gate) return mail[email];
    }

    /// <summary>For a test's own call only: a confirmed payment puts the account on a plan.</summary>
    public void SetPlan(string email, string planCode)
    {
        lock (gate)
        {
            var account = accounts[email];
            account.Plan = Plans.First(p => p.Code == planCode);
            account.PlanEnds = DateTimeOffset.UtcNow.AddDays(30);
            account.Payments.Add(new
            {
                date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), plan = account.Plan.Name, what = "", billing = "monthly",
                amount = account.Plan.Monthly, status = "approved", ends = account.PlanEnds.ToUnixTimeSeconds(),
            });
        }
    }

    static string Site(HttpRequest http) => $"{http.Scheme}://{http.Host}";

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);

    IResult StartSignIn(StartRequest r, string site)
    {
        string email = (r.Email ?? "").Trim();
        if (!email.Contains('@')) return Error(400, "Enter a valid email address.");
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        string? waitKey = null, link = null;
        lock (gate)
        {
            if (r.Via == true)
            {
                waitKey = Random(16);
                string linkKey = Random(16);
                waits[waitKey] = new Wait(email);
                links[linkKey] = waitKey;
                link = $"{site}/link/{linkKey}";
            }
            codes[email] = code;
            mail[email] = new Mail(code, link);
        }
        Console.WriteLine($"[account stand-in] mail to {email}: code {code}" + (link is null ? "" : $", link {link}"));
        return Results.Json(new { message = $"We sent a code to {email}.", wait_key = waitKey });
    }

    IResult Verify(VerifyRequest r, string site)
    {
        string email = (r.Email ?? "").Trim();
        lock (gate)
        {
            if (!codes.TryGetValue(email, out var code) || code != r.Code)
                return Error(400, "That code isn't right. Check the email and try again.");
            codes.Remove(email);
            var me = Me(SignIn(email, out string token), site);
            me["token"] = token;
            return Results.Json(me);
        }
    }

    IResult OpenLink(string key)
    {
        lock (gate)
        {
            if (!links.Remove(key, out var waitKey) || !waits.TryGetValue(waitKey, out var wait))
                return Results.Text("This sign-in link has expired. Send a new one from EkushAi.", statusCode: 404);
            wait.Signed = true;
        }
        return Results.Text("You're signed in. Go back to EkushAi.");
    }

    IResult WaitForLink(WaitRequest r)
    {
        lock (gate)
        {
            if (r.Key is null || !waits.TryGetValue(r.Key, out var wait))
                return Error(410, "This sign-in has expired. Send a new link.");
            if (!wait.Signed) return Results.Json(new { });
            waits.Remove(r.Key);
            SignIn(wait.Email, out string token);
            return Results.Json(new { token, email = wait.Email });
        }
    }

    /// <summary>The account, made on its first sign-in, and a new token for it. Under gate.</summary>
    Account SignIn(string email, out string token)
    {
        if (!accounts.TryGetValue(email, out var account)) accounts[email] = account = new Account(email);
        tokens[token = Random(24)] = email;
        return account;
    }

    static string Token(HttpRequest http) =>
        http.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : "";

    /// <summary>The account the request's bearer token is for, or null.</summary>
    Account? Find(HttpRequest http)
    {
        lock (gate) return tokens.TryGetValue(Token(http), out var email) ? accounts[email] : null;
    }

    IResult Signed(HttpRequest http, Func<Account, IResult> then)
    {
        if (Find(http) is not { } account) return Error(401, "Sign in again.");
        lock (gate) return then(account);
    }

    /// <summary>A meter: the share of the plan's requests used in the window, and when the
    /// oldest of them leaves it. No use yet gives no reset time.</summary>
    static object Meter(Account a, TimeSpan window, int allowed)
    {
        var since = DateTimeOffset.UtcNow - window;
        var uses = a.Uses.Where(u => u > since).ToList();
        if (uses.Count == 0) return new { percent = 0 };
        return new { percent = allowed == 0 ? 100 : uses.Count * 100.0 / allowed, resets_at = (uses.Min() + window).ToUnixTimeSeconds() };
    }

    static Dictionary<string, object> Me(Account a, string site) => new()
    {
        ["email"] = a.Email,
        ["plan_name"] = a.Plan?.Name ?? "Free",
        ["state"] = a.Plan is null ? "free" : "active",
        ["period_end"] = (a.Plan is null ? DateTimeOffset.UtcNow : a.PlanEnds).ToUnixTimeSeconds(),
        ["message"] = a.Plan is null ? "You're on the free plan. Choose a plan to start writing." : "",
        ["usage_text"] = $"{a.Uses.Count} requests so far",
        ["dashboard_url"] = site + "/dashboard",
        ["limits"] = new Dictionary<string, object>
        {
            ["5h"] = Meter(a, TimeSpan.FromHours(5), a.Plan?.FiveHourRequests ?? 0),
            ["week"] = Meter(a, TimeSpan.FromDays(7), a.Plan?.WeekRequests ?? 0),
        },
    };

    static object Billing(Account a) => new
    {
        plan = new
        {
            name = a.Plan?.Name ?? "Free", state = a.Plan is null ? "free" : "active",
            message = a.Plan is null ? "Choose a plan below to start writing." : "",
            ends = a.Plan is null ? 0 : a.PlanEnds.ToUnixTimeSeconds(), team = "",
        },
        payments = a.Payments,
        plans = Plans.Select(p => new
        {
            code = p.Code, name = p.Name, monthly = p.Monthly, yearly = p.Yearly,
            yearly_discount = 100 - p.Yearly * 100 / (p.Monthly * 12), current = a.Plan == p, path = "/pay/" + p.Code,
        }),
    };

    async Task ChatAsync(HttpContext http)
    {
        if (Find(http.Request) is not { } account)
        {
            await Error(401, "Sign in again.").ExecuteAsync(http);
            return;
        }
        if (account.Plan is null)
        {
            await Results.Json(new { error = new
            {
                code = "no_plan", message = "You're on the free plan. Choose a plan to keep writing.",
                buy_url = Site(http.Request) + "/pay/" + Plans[0].Code,
            } }, statusCode: 402).ExecuteAsync(http);
            return;
        }
        using var doc = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body);
        string answer = Answer(doc.RootElement.GetProperty("messages"));
        lock (gate) account.Uses.Add(DateTimeOffset.UtcNow);
        Console.WriteLine($"[account stand-in] {account.Email}: {http.Request.Headers["X-TelveDor-Kind"]}");
        http.Response.ContentType = "text/event-stream";
        foreach (var piece in Pieces(answer))
        {
            await http.Response.WriteAsync("data: " + System.Text.Json.JsonSerializer.Serialize(
                new { choices = new[] { new { delta = new { content = piece } } } }) + "\n\n");
            await http.Response.Body.FlushAsync();
        }
        await http.Response.WriteAsync("data: [DONE]\n\n");
    }
}
