using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Stubs;

// Config.Current is one object shared by every test, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelveDor.Tests;

static class Setup
{
    /// <summary>Config saves under the user's config folder (XDG_CONFIG_HOME on Linux): point it
    /// at a folder of the test run's own before Config loads.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "telvedor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The folder must exist, or the system gives no path for it.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static string SettingsFile => Path.Combine(ConfigHome, "TelveDor", "settings.json");

    /// <summary>What the chosen AI answers, as the panel joins its tokens.</summary>
    public static async Task<string> Ask(List<object> messages, string kind)
    {
        var answer = new StringBuilder();
        await AI.StreamAsync(messages, t => answer.Append(t), CancellationToken.None, kind);
        return answer.ToString();
    }

    public static string Content(object message) =>
        JsonSerializer.SerializeToElement(message).GetProperty("content").GetString()!;
}

public sealed class OllamaFixture : IAsyncLifetime
{
    public OllamaStandIn Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await OllamaStandIn.StartAsync("http://127.0.0.1:0");
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class AccountFixture : IAsyncLifetime
{
    public AccountStandIn Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await AccountStandIn.StartAsync("http://127.0.0.1:0");
    public async Task DisposeAsync() => await Server.DisposeAsync();
}
