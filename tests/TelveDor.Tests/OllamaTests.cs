using System.Net;
using System.Net.Sockets;
using static TelveDor.Tests.Setup;

namespace TelveDor.Tests;

/// <summary>The Ollama provider, against the Ollama stand-in.</summary>
public class OllamaTests(OllamaFixture ollama) : IClassFixture<OllamaFixture>
{
    /// <summary>
    /// Points Config.Current at an Ollama server and model. Every test calls it first because the
    /// config is shared.
    /// </summary>
    static void Use(string url, string model = "gemma3:12b")
    {
        var c = Config.Current;
        c.Provider = "ollama";
        c.OllamaUrl = url;
        c.Model = model;
    }

    [Fact]
    public async Task WritingAndReplyStreamTheAnswer()
    {
        Use(ollama.Server.Url);
        var english = OutputLanguage.Find("en");
        // The double space collapses and a stop is added. The reply comes from the idea, and the
        // explain answer keeps its question mark with no stop added.
        Assert.Equal("Ami kal office e ashte parbo na.",
            await Ask(OllamaClient.Messages("ami kal office e  ashte parbo na", Tone.Formal, english), "rewrite"));
        Assert.Equal("Kal pathabo.",
            await Ask(ReplyPrompts.Reply("Can you send the file?", "kal pathabo", Tone.Formal, english), "reply"));
        Assert.Equal("Can you send the file?",
            await Ask(ReplyPrompts.Explain("can you send the file?", english), "explain"));
    }

    [Fact]
    public async Task TheServerIsReachableAndListsItsModels()
    {
        Use(ollama.Server.Url + "/");
        Assert.True(await AI.IsReachableAsync());
        Assert.Equal(["gemma3:12b"], await OllamaClient.InstalledModelsAsync());
    }

    [Fact]
    public async Task AModelThatIsNotInstalledSaysHowToPullIt()
    {
        Use(ollama.Server.Url, "llama9");
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Ask(OllamaClient.Messages("hi"), "rewrite"));
        Assert.Equal("Model 'llama9' isn't installed. Run: ollama pull llama9", OllamaClient.Describe(ex));
    }

    [Fact]
    public async Task NoServerRunningSaysSo()
    {
        // Binding port 0 and then stopping gives a loopback port with nothing listening on it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Use($"http://127.0.0.1:{port}");

        Assert.False(await AI.IsReachableAsync());
        const string notRunning = "Ollama isn't running. Start \"Ollama\" from the Start menu and try again.";
        Assert.Equal(notRunning, OllamaClient.Describe(await Assert.ThrowsAnyAsync<Exception>(OllamaClient.InstalledModelsAsync)));
        Assert.Equal(notRunning, OllamaClient.Describe(
            await Assert.ThrowsAnyAsync<Exception>(() => Ask(OllamaClient.Messages("hi"), "rewrite"))));
    }
}
