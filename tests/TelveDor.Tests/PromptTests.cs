/*
 * Tests the chat messages built for writing, replying and explaining, without sending them. The
 * first message carries the output language, the middle ones are English few-shot examples, and
 * the last user turn carries the input, idea, tone and language. The file also tests how Clean
 * strips wrappers from raw model answers.
 */
using static TelveDor.Tests.Setup;

namespace TelveDor.Tests;

public class PromptTests
{
    [Fact]
    public void WritingCarriesTheInputToneAndLanguageToTheLastTurnOnly()
    {
        var messages = OllamaClient.Messages("ami kal ashbo", Tone.Short, OutputLanguage.Find("bn"));
        // Content reads the content property from the serialized message, since the messages are
        // untyped objects.
        string last = Content(messages[^1]);
        Assert.StartsWith("User input:\nami kal ashbo\n\n", last);
        Assert.Contains("Tone: Make it as short as possible", last);
        Assert.Contains("Write the final text in Bangla, in Bengali script", last);
        Assert.Contains("Bengali letters only", last);
        Assert.StartsWith("OUTPUT LANGUAGE: Bangla", Content(messages[0]));
        // The few-shot examples stay English, with no tone.
        Assert.All(messages.Skip(1).SkipLast(1).Select(Content),
            m => Assert.DoesNotContain("Tone:", m));
        Assert.EndsWith("Write the final text in English.", Content(messages[1]));

        // With no tone or language given, the last turn has no tone line and asks for English.
        var plain = OllamaClient.Messages("hi");
        Assert.Equal("User input:\nhi\n\nWrite the final text in English.", Content(plain[^1]));
        Assert.StartsWith("OUTPUT LANGUAGE: English.", Content(plain[0]));
    }

    [Fact]
    public void ReplyAndExplainCarryTheMessageIdeaToneAndLanguage()
    {
        var french = OutputLanguage.Find("fr");
        var reply = ReplyPrompts.Reply("Can you send it?", "kal pathabo", Tone.Friendly, french);
        string last = Content(reply[^1]);
        Assert.StartsWith("Received message:\nCan you send it?\n\nMy idea: kal pathabo\n\nWrite my reply in French.", last);
        Assert.EndsWith("\nTone: Make it warm, friendly and casual.", last);
        Assert.StartsWith("OUTPUT LANGUAGE: French.", Content(reply[0]));
        Assert.EndsWith("Write my reply in English.", Content(reply[1]));

        // An empty idea asks for a suggestion; no tone adds no line.
        Assert.EndsWith("My idea: (none, suggest a reply)\n\nWrite my reply in French.",
            Content(ReplyPrompts.Reply("Hi", "", null, french)[^1]));

        // Explain puts the language in the first message and the message itself, unchanged, in the
        // second.
        var explain = ReplyPrompts.Explain("Can you send it?", OutputLanguage.Find("bn"));
        Assert.Contains("in Bangla, in Bengali script", Content(explain[0]));
        Assert.Equal("Can you send it?", Content(explain[1]));
    }

    /// <summary>
    /// Quotes come off only when they wrap the whole answer, so inner quotes and a lone quote mark
    /// stay.
    /// </summary>
    [Theory]
    [InlineData("<think>plan\nmore</think>\n Hello", "Hello")]
    [InlineData("```text\nHello\n```", "Hello")]
    [InlineData("\"Hello\"", "Hello")]
    [InlineData("\"a\" or \"b\"", "\"a\" or \"b\"")]
    [InlineData("\"", "\"")]
    public void CleanStripsWhatModelsWrapAnswersIn(string raw, string clean) =>
        Assert.Equal(clean, OllamaClient.Clean(raw));
}
