using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelveDor
{
    /// <summary>
    /// Talks to a local Ollama server over its REST API (default http://localhost:11434/api/chat).
    /// Streams tokens back, sets keep_alive so repeat use is fast, and translates common errors
    /// (server not running, model not installed) into friendly messages for the user.
    /// </summary>
    static class OllamaClient
    {
        // Timeout is a cap on total request/response time; streaming replies can legitimately
        // take a few minutes on slow hardware.
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Null properties are left out of the request body, so a null keep_alive (remote server)
        /// is never sent at all rather than sent as null.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        // Few-shot examples. {input, rewritten output}. Note the {msg} -> {msg} pattern:
        // even messages that look like requests are just rewritten, never answered.
        static readonly (string Input, string Output)[] Examples =
        {
            ("ami kal office e ashte parbo na, shorir ta bhalo na",
                "I won't be able to come to the office tomorrow, I'm not feeling well."),
            ("tomar ki kono update ache?",
                "Do you have any update?"),
            ("tumi ki bolte chaccho eta amar dosh?",
                "Are you saying this is my fault?"),
            ("rahim ke bolo invoice ta aj e pathate",
                "Hi Rahim, could you please send the invoice today? Thanks."),
            ("boss ke bolo ami meeting ta 30 min pore join korbo",
                "Hi, I'll join the meeting about 30 minutes late. Sorry for the inconvenience."),
            ("rahat, client finally approve kore dise! aj treat ke dibe?",
                "Rahat, the client finally approved it! Who's giving the treat today?"),
            ("bangla te likho: amader sathe thakar jonno dhonnobad",
                "আমাদের সাথে থাকার জন্য ধন্যবাদ।"),
        };

        // ---- Local Ollama app vs the office AI box ----

        /// <summary>What to tell the user when we can't reach the server.</summary>
        static string NotRunning => Config.Current.IsLocalOllama
            ? "Ollama isn't running. Start \"Ollama\" from the Start menu and try again."
            : $"Can't reach the server ({Config.Current.OllamaUrl}). Make sure it's on and you're connected to the office network.";

        /// <summary>keep_alive only makes sense against our own Ollama instance.</summary>
        static string? KeepAlive => Config.Current.IsLocalOllama ? "15m" : null;

        // ---- Prompt ----

        const string SystemPrompt = """
            You are a writing assistant built into the user's keyboard. The user is a developer and business owner from Bangladesh. They can type in any language: usually Banglish (Bengali written with English letters), English or Bangla, but also Hindi, Urdu, Arabic, French, Spanish, German, Chinese, Japanese, Malay or a mix. First understand the meaning, whatever the input language is, then write it in the OUTPUT LANGUAGE. Whatever you output is pasted directly into the text box they are typing in (chat, email, comment, document).

            The input is one of two kinds:
            1. A MESSAGE (most common) the user wants to send, written casually in Banglish. Rewrite it as natural text in the output language, in the user's own voice (first person, same meaning, same tone). Do NOT answer it, reply to it, or treat a question in it as a question to you.
            2. An INSTRUCTION to write something. "X ke bolo ..." means write the message addressed directly to X (e.g. "client ke bolo...", "email likho...", "linkedin post likho..."). Write that text as the user would send it.

            Rules:
            - Output only the final text. No explanations, no "Here is", no quotes, no markdown fences, no notes.
            - Keep the user's tone. Short input gives a short output. Do not add facts, promises or apologies the user did not give.
            - Never use placeholders like [Name] or [Client Name]. If a name is given, use it; otherwise write "Hi,".
            - For emails include greeting and sign-off, but no subject line unless asked.

            Reading Banglish:
            - "X ke bolo <message>" means write <message> directly to X ("Hi X, ..."). Never write "tell them" or "tell X".
            - "ke" + verb asks "who": ke khawabe = who will treat us, ke anbe = who will bring, ke korbe = who will do, ke dibe = who will give.
            - Common words, not names: misti = sweets, khawano / khawabe = treat or feed someone, treat dewa = give a treat, kaj = work, bhai / vai = brother (friendly address, never a name), apu = sister.
            - pai nai / paini = I haven't received it; pathaisi = I sent it; pathao = please send. "X ke bolo ... check korte" = ask X to check.
            - Treat a word as a name only when it is clearly a person (at the start as an address, or before "ke bolo"). When unsure, read it as a normal Bengali word.
            """;

        /// <summary>
        /// Builds one user turn. The few-shot examples call it with no tone and no language, so
        /// every example asks for English to match its English output.
        /// </summary>
        static string Frame(string input, Tone? tone = null, OutputLanguage? language = null)
        {
            // Each tone line ends with "\n" so it sits on its own line above the language line. A
            // null tone adds nothing.
            string toneLine = tone switch
            {
                Tone.Formal => "Tone: Make it formal and professional, still with no placeholders.\n",
                Tone.Friendly => "Tone: Make it warm, friendly and casual.\n",
                Tone.Short => "Tone: Make it as short as possible while keeping the meaning.\n",
                _ => "",
            };
            // A null language means English. Find also falls back to English for an unknown id.
            var lang = language ?? OutputLanguage.Find("en");
            string langLine = $"Write the final text in {lang.Prompt}.";
            // Only Bangla gets the extra script rule. The other languages rely on the script named
            // in their Prompt text.
            if (lang.Id == "bn")
                langLine += " Use Bengali letters only (বাংলা হরফ), never English letters: Bangla output is never Banglish.";
            // Example: Frame("hi", Tone.Short) gives "User input:\nhi\n\nTone: Make it as short as
            // possible while keeping the meaning.\nWrite the final text in English."
            return $"User input:\n{input}\n\n{toneLine}{langLine}";
        }
        /// <summary>System prompt pinned to the chosen output language, so a one-off per-request
        /// language change doesn't need its own prompt text.</summary>
        static string SystemFor(OutputLanguage language) => language.IsEnglish
            ? "OUTPUT LANGUAGE: English.\n\n" + SystemPrompt
            : $"OUTPUT LANGUAGE: {language.Prompt}. Every answer must be written in this language, even though the examples below are in English.\n\n" + SystemPrompt;

        /// <param name="language">Which output language Tab cycled to (null = English).</param>
        internal static List<object> Messages(string instruction, Tone? tone = null, OutputLanguage? language = null)
        {
            // Uses the same English fallback as the final turn, so the system prompt and the last
            // request never name different languages.
            var msgs = new List<object> { new { role = "system", content = SystemFor(language ?? OutputLanguage.Find("en")) } };
            // Examples are always English pairs. A non-English choice is carried only by the
            // system prompt and the last turn.
            foreach (var (input, output) in Examples)
            {
                msgs.Add(new { role = "user", content = Frame(input) });
                msgs.Add(new { role = "assistant", content = output });
            }
            // Only the real turn carries the tone and the chosen language.
            msgs.Add(new { role = "user", content = Frame(instruction, tone, language ?? OutputLanguage.Find("en")) });
            return msgs;
        }

        // Match an ending slash explicitly so a configured base path (e.g. /ollama) is
        // preserved; plain new Uri(base, relative) would drop it.
        static Uri Url(string path) => new(new Uri(Config.Current.OllamaUrl.TrimEnd('/') + "/"), path);

        /// <summary>
        /// Has its own 3-second limit instead of the client's 5-minute timeout. Any failure,
        /// timeout included, counts as unreachable.
        /// </summary>
        public static async Task<bool> IsReachableAsync()
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var resp = await Http.GetAsync(Url("api/version"), cts.Token);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns model names sorted, with empty names dropped.
        /// </summary>
        public static async Task<List<string>> InstalledModelsAsync()
        {
            string body;
            try { body = await Http.GetStringAsync(Url("api/tags")); }
            catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError)
            {
                // Only a failed connection becomes the friendly message. Error statuses and
                // malformed JSON propagate as they are.
                throw new OllamaException(NotRunning);
            }
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("models")
                .EnumerateArray().Select(m => m.GetProperty("name").GetString() ?? "").Where(n => n.Length > 0)
                .OrderBy(n => n).ToList();
        }

        /// <summary>Warm the model in the background so it is loaded into memory.
        /// Best effort, ignores errors.</summary>
        public static void WarmUp()
        {
            // Fire a one-token chat request so the server loads the model; the result is ignored.
            var body = new { model = Config.Current.Model, stream = false, keep_alive = KeepAlive,
                messages = Messages(""), options = new { temperature = 0.3, num_predict = 1 } };
            // The body is serialized now, on the caller's thread, so the background task only
            // sends it. num_predict = 1 keeps the reply to a single token.
            var content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
            // Fire-and-forget: the caller never waits for the model to load.
            _ = Task.Run(async () =>
            {
                // The response is disposed unread, and any failure is swallowed.
                try { using var _ = await Http.PostAsync(Url("api/chat"), content); }
                catch { /* fine: first real call just pays the model load time */ }
            });
        }

        /// <summary>Streams the model's reply token by token.</summary>
        public static async Task StreamAsync(List<object> messages, Action<string> onToken, CancellationToken ct)
        {
            // Read once, so the "isn't installed" message names the model that was actually
            // requested.
            string model = Config.Current.Model;
            var body = new { model, stream = true, keep_alive = KeepAlive, messages,
                options = new { temperature = 0.3 } };
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/chat"))
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json"),
            };
            HttpResponseMessage resp;
            // ResponseHeadersRead returns as soon as headers arrive, so tokens can be read while
            // the body is still streaming.
            try { resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError)
            {
                throw new OllamaException(NotRunning);
            }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    string error = await resp.Content.ReadAsStringAsync(ct);
                    // Any error body containing "not found" is reported as a missing model.
                    if (error.Contains("not found"))
                        throw new OllamaException($"Model '{model}' isn't installed. Run: ollama pull {model}");
                    throw new OllamaException($"Ollama error {(int)resp.StatusCode}: {error}");
                }
                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                // Ollama streams one JSON object per line. Blank lines and lines that fail to
                // parse are skipped, not treated as errors.
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    if (line.Length == 0)
                        continue;
                    JsonDocument doc;
                    try { doc = JsonDocument.Parse(line); }
                    catch (JsonException) { continue; }
                    using (doc)
                    {
                        var root = doc.RootElement;
                        // An error object mid-stream throws, but tokens already passed to onToken
                        // stay delivered.
                        if (root.TryGetProperty("error", out var err))
                            throw new OllamaException("Ollama: " + err.GetString());
                        // A null content is passed on as an empty string.
                        if (root.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var token))
                            onToken(token.GetString() ?? "");
                        // Stops at done:true. If the stream ends without it, the loop exits
                        // quietly.
                        if (root.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                            return;
                    }
                }
            }
        }

        /// <summary>Plain-language message for any failure, suitable for the panel.</summary>
        public static string Describe(Exception e) => e switch
        {
            OllamaException oe => oe.Message,
            TaskCanceledException => "Ollama didn't respond within 5 minutes. Try a smaller model (gemma3:4b) in Settings.",
            HttpRequestException => NotRunning,
            _ => e.Message,
        };

        /// <summary>Strip reasoning blocks and stray quotes some models wrap answers in.</summary>
        public static string Clean(string s)
        {
            // Trimmed before the fence check so leading whitespace can't hide a fence. (?s) lets a
            // reasoning block span lines, and the lazy match removes each block separately.
            s = Regex.Replace(s, "(?s)<think>.*?</think>", "").Trim();
            if (s.StartsWith("```"))
            {
                // Removes the opening fence with an optional tag, e.g. "```json\n".
                s = Regex.Replace(s, @"^```[a-zA-Z]*\n?", "");
                // Removes a closing fence only at the very end of the text.
                s = Regex.Replace(s, @"\n?```$", "");
            }
            // Unwraps a single quoted span only. "\"Hello\"" becomes Hello, while "\"a\" or \"b\""
            // is left alone. Length > 1 keeps a lone quote from being sliced into an invalid
            // range.
            if (s.Length > 1 && s.StartsWith('"') && s.EndsWith('"') && !s[1..^1].Contains('"'))
                s = s[1..^1];
            return s.Trim();
        }
    }

    /// <summary>A failure whose message is already fit to show the user as it is.</summary>
    class OllamaException(string message) : Exception(message);

    /// <summary>
    /// Prompts for reply mode: paste the message someone sent, optionally add your own
    /// idea (e.g. "10 minutes koraisi"), and get a full reply either way.
    /// </summary>
    static class ReplyPrompts
    {
        const string ReplySystem = """
            You write replies for the user to messages they received. The user is from Bangladesh and often writes their idea in Banglish (Bengali with English letters).
            Write the reply a confident professional would send: polished, warm and to the point. Usually 2 sentences (3 at most): the user's answer, plus one meaningful touch such as a thank-you, a positive note about what they said, or the next step from the user's idea. Never a long message, never a bare one-liner.
            Rules:
            - Write the reply in the output language given below. Never copy Banglish into the reply; translate the user's idea.
            - Start directly with the answer or a short thank-you. No greeting like "Hello" or "Hi" at the start, except when replying to an email that the sender signed with their name ("Hi Sarah,").
            - Keep every detail of the user's idea exactly: who, what and when (kal = tomorrow, aj = today, porshu = the day after tomorrow; "pathacchi kal" = I'll send it tomorrow, not already sent). Do not add other facts, dates, times, prices, reasons, promises or actions.
            - Avoid empty phrases like "Thank you for your message", "I'm so glad", "I hope this helps", "Please don't hesitate to reach out".
            - If no idea is given, write a short, helpful reply to the main point. Do not state anything you don't know (no status, decisions or details); if they ask something, say you will check and get back to them.
            - The received message was sent TO the user, so its greeting ("Hi Tanvir", "Dear Sir") is addressed to the user: never copy it back.
            - Match the kind of message: a casual chat gets a friendly, natural reply with no sign-off; a signed email gets a short email with the greeting above and a simple sign-off ("Best regards"), with no name placeholder.
            - Speak as "I" unless the user's idea says "we".
            - Output only the reply text, no notes.
            """;

        /// <summary>
        /// One chat reply without a sign-off and one signed email with greeting and "Best regards",
        /// matching the two kinds the rules describe.
        /// </summary>
        static readonly (string Message, string Idea, string Reply)[] Examples =
        {
            ("Are you coming to the office tomorrow? We have the client demo at 11.",
             "ha ashbo, 10:30 er moddhe pouche jabo",
             "Yes, I'll be there. I'll reach the office by 10:30, so we have time to prepare before the 11 o'clock demo."),
            ("Dear Mr. Rahman,\nCould you please send us the signed agreement?\nThanks,\nSarah",
             "kal sign kore pathabo",
             "Hi Sarah,\n\nThanks for following up. I'll sign the agreement and send it to you tomorrow.\n\nBest regards"),
        };

        /// <summary>What the received message is about, told in the user's language.</summary>
        static string ExplainSystem(OutputLanguage language) =>
            $"Give the meaning of the message below in {language.Prompt}, like a short, natural translation of what it says (1-2 sentences). If the message asks a question, translate the question itself; never answer it. Do not add advice, background, or what the reader should do. Output only the meaning.";

        /// <param name="message">What the other person sent.</param>
        /// <param name="idea">The user's idea for the reply (optional).</param>
        /// <param name="language">The language for this turn only.</param>
        static string Turn(string message, string idea, string language) =>
            $"Received message:\n{message}\n\nMy idea: {(idea.Length == 0 ? "(none, suggest a reply)" : idea)}\n\nWrite my reply in {language}.";

        /// <summary>A two-message conversation that restates the message in the user's
        /// own language, shown under the received text in reply mode.</summary>
        public static List<object> Explain(string message, OutputLanguage language) =>
            new()
            {
                new { role = "system", content = ExplainSystem(language) },
                new { role = "user", content = message },
            };

        /// <summary>Full conversation for the reply mode prompt, ending with the real turn.</summary>
        /// <param name="language">Which output language Tab cycled to.</param>
        public static List<object> Reply(string message, string idea, Tone? tone, OutputLanguage language)
        {
            // Starts with "\n" because it is appended after the turn's last line, unlike the
            // writing-mode tone line, which comes before the language line.
            string toneLine = tone switch
            {
                Tone.Formal => "\nTone: Make it formal and professional, still with no placeholders.",
                Tone.Friendly => "\nTone: Make it warm, friendly and casual.",
                Tone.Short => "\nTone: Make it as short as possible while keeping the meaning.",
                _ => "",
            };
            // Unlike writing mode, English also gets the OUTPUT LANGUAGE header here.
            var msgs = new List<object>
            {
                new { role = "system", content = $"OUTPUT LANGUAGE: {language.Prompt}.\n\n{ReplySystem}" },
            };
            foreach (var (m, i, r) in Examples)
            {
                // Examples always ask for English so they agree with their English replies. Only
                // the real turn names the chosen language.
                msgs.Add(new { role = "user", content = Turn(m, i, "English") });
                msgs.Add(new { role = "assistant", content = r });
            }
            // An empty idea becomes "(none, suggest a reply)" inside the turn.
            msgs.Add(new { role = "user", content = Turn(message, idea, language.Prompt) + toneLine });
            return msgs;
        }
    }
}
