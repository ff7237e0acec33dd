using static TelveDor.Tests.Setup;

namespace TelveDor.Tests;

/// <summary>Signing in, the account, billing and writing with the account, against the
/// account stand-in; and the cloud AIs that have no key.</summary>
public class AccountTests(AccountFixture site) : IClassFixture<AccountFixture>
{
    static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    async Task<string> SignInAsync()
    {
        string email = NewEmail();
        Config.Current.AccountUrl = site.Server.Url;
        await Cloud.SendCodeAsync(email);
        await Cloud.SignInAsync(email, site.Server.LastMail(email).Code);
        return email;
    }

    [Fact]
    public async Task SignInByCode()
    {
        var c = Config.Current;
        // The trailing slash checks that a base URL ending in a slash still reaches the same
        // routes.
        c.AccountUrl = site.Server.Url + "/";
        c.AccountToken = "";
        string email = NewEmail();
        int signedIn = 0;
        Action count = () => signedIn++;
        Cloud.SignedIn += count;
        try
        {
            Assert.Equal($"We sent a code to {email}.", await Cloud.SendCodeAsync(email));
            string code = site.Server.LastMail(email).Code;

            // The wrong code is 000000, or 111111 when 000000 is the real code, so it never
            // matches. A failed try must leave the token empty and fire no SignedIn.
            var wrong = await Assert.ThrowsAsync<OllamaException>(() => Cloud.SignInAsync(email, code == "000000" ? "111111" : "000000"));
            Assert.Equal("That code isn't right. Check the email and try again.", wrong.Message);
            Assert.Equal("", c.AccountToken);
            Assert.Equal(0, signedIn);

            var info = await Cloud.SignInAsync(email, code);
            Assert.Equal(email, info.Email);
            Assert.Equal(email, c.AccountEmail);
            Assert.NotEqual("", c.AccountToken);
            // The token is saved to the settings file as well as kept in memory.
            Assert.Contains(c.AccountToken, File.ReadAllText(SettingsFile));
            Assert.Equal(1, signedIn);
            Assert.False(Cloud.LastSignInViaLink);
        }
        finally { Cloud.SignedIn -= count; }
    }

    [Fact]
    public async Task SignInByLink()
    {
        var c = Config.Current;
        c.AccountUrl = site.Server.Url;
        c.AccountToken = "";
        string email = NewEmail();
        var (_, key) = await Cloud.StartSignInAsync(email);
        Assert.NotNull(key);

        // Until the link is opened the wait hands over nothing.
        await Cloud.WaitForLinkAsync(key, new CancellationTokenSource(TimeSpan.FromMilliseconds(500)).Token);
        Assert.Equal("", c.AccountToken);

        // Fetching the mailed link stands in for the browser; the next wait then picks up the
        // token within 10 seconds.
        using var browser = new HttpClient();
        (await browser.GetAsync(site.Server.LastMail(email).Link)).EnsureSuccessStatusCode();
        await Cloud.WaitForLinkAsync(key, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.NotEqual("", c.AccountToken);
        Assert.Equal(email, c.AccountEmail);
        Assert.True(Cloud.LastSignInViaLink);

        // A used key can't sign in again.
        var used = await Assert.ThrowsAsync<OllamaException>(() => Cloud.WaitForLinkAsync(key, CancellationToken.None));
        Assert.Equal("This sign-in has expired. Send a new link.", used.Message);
    }

    [Fact]
    public async Task AccountMetersAndBillingFollowThePlan()
    {
        string email = await SignInAsync();
        var free = await Cloud.MeAsync();
        Assert.Equal(("Free", "free"), (free.PlanName, free.State));
        // A new account starts on the free plan with an empty five-hour meter, and its hint says
        // the window opens with the next message.
        Assert.Equal(Cloud.Limit.Empty, free.FiveHour);
        Assert.Equal("5 hours: starts with your next message", Cloud.Hint("5 hours", free.FiveHour));
        var billing = await Cloud.BillingAsync();
        Assert.Equal("Free", billing.PlanName);
        Assert.Empty(billing.Payments);
        Assert.DoesNotContain(billing.Plans, p => p.Current);

        site.Server.SetPlan(email, "basic");
        billing = await Cloud.BillingAsync();
        Assert.Equal(("Basic", "active"), (billing.PlanName, billing.State));
        var payment = Assert.Single(billing.Payments);
        Assert.Equal(("Basic", 300, "approved", false), (payment.Plan, payment.Amount, payment.Status, payment.Yearly));
        Assert.Equal("/pay/basic", Assert.Single(billing.Plans, p => p.Current).Path);
    }

    [Fact]
    public async Task WritingWithTheAccountNeedsAPlanThenStreamsAndCounts()
    {
        string email = await SignInAsync();
        Config.Current.Provider = "account";
        Assert.True(await AI.IsReachableAsync());
        var messages = OllamaClient.Messages("send the invoice today");

        var unpaid = await Assert.ThrowsAsync<PlanException>(() => Ask(messages, "rewrite"));
        Assert.Equal("You're on the free plan. Choose a plan to keep writing.", OllamaClient.Describe(unpaid));
        Assert.Equal(site.Server.Url + "/pay/basic", unpaid.BuyUrl);
        Assert.Equal(0, (await Cloud.MeAsync()).FiveHour.Fraction);

        site.Server.SetPlan(email, "basic");
        // With a plan, the tidied answer streams back, and one message moves the five-hour meter
        // by 1/40 and the week by 1/400, checked to six decimals.
        Assert.Equal("Send the invoice today.", await Ask(messages, "rewrite"));
        var me = await Cloud.MeAsync();
        Assert.Equal(1 / 40.0, me.FiveHour.Fraction, 6);
        Assert.Equal(1 / 400.0, me.Week.Fraction, 6);
        Assert.NotNull(me.FiveHour.ResetsAt);
    }

    [Fact]
    public async Task SignOutEndsTheSessionHereAndOnTheServer()
    {
        await SignInAsync();
        var c = Config.Current;
        string token = c.AccountToken;
        int signedOut = 0;
        Action count = () => signedOut++;
        Cloud.SignedOut += count;
        try { await Cloud.SignOutAsync(); }
        finally { Cloud.SignedOut -= count; }
        Assert.Equal("", c.AccountToken);
        Assert.Equal(1, signedOut);
        // After sign-out the token is empty, SignedOut has fired once, and MeAsync reports the
        // signed-out message.
        Assert.Equal(Cloud.SignedOutMessage, (await Assert.ThrowsAsync<OllamaException>(Cloud.MeAsync)).Message);

        // The server forgot the token too: using it again reads as signed out.
        c.AccountToken = token;
        Assert.Equal(Cloud.SignedOutMessage, (await Assert.ThrowsAsync<OllamaException>(Cloud.MeAsync)).Message);
        // A token the server has dropped also makes the account provider unreachable. The token is
        // cleared again afterwards because Config.Current is shared.
        c.Provider = "account";
        Assert.False(await AI.IsReachableAsync());
        c.AccountToken = "";
    }

    [Theory]
    [InlineData("gemini", "No Gemini API key set. Add one in Settings.")]
    [InlineData("grok", "No Grok API key set. Add one in Settings.")]
    [InlineData("account", Cloud.SignedOutMessage)]
    public async Task ACloudAiWithoutAKeyIsNotReachableAndSaysWhy(string provider, string message)
    {
        // A key of one space counts as no Gemini key. Each provider is then unreachable, and a
        // request fails with a message that says what to set.
        var c = Config.Current;
        (c.Provider, c.GeminiKey, c.GrokKey, c.AccountToken) = (provider, " ", "", "");
        Assert.False(await AI.IsReachableAsync());
        var ex = await Assert.ThrowsAsync<OllamaException>(() => Ask(OllamaClient.Messages("hi"), "rewrite"));
        Assert.Equal(message, ex.Message);
    }
}
