using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveDor;

/// <summary>User settings, saved to %APPDATA%\TelveDor\settings.json.</summary>
sealed class Config
{
    public static readonly Choice[] Choices =
    [
        new(Id: "ollama", Provider: "ollama", GeminiModel: null),
        new(Id: "gemini-lite", Provider: "gemini", GeminiModel: "gemini-3.5-flash-lite"),
        new(Id: "gemini-flash", Provider: "gemini", GeminiModel: "gemini-3.8-flash"),
        new(Id: "grok", Provider: "grok", GeminiModel: null),
        new(Id: "account", Provider: "account", GeminiModel: null)
    ];

    public sealed record Choice(string Id, string Provider, string? GeminiModel)
    {
        /// <summary>
        /// Titles read Current each time, so they follow later edits to Model and GrokModel. Any
        /// Gemini model other than "gemini-3.8-flash" shows as Flash-Lite.
        /// </summary>
        public string Title => Provider switch
        {
            "ollama" => "Office server (" + Current.Model + ")",
            "grok" => "Grok (" + Current.GrokModel + ")",
            "account" => "EkushAi account (your plan)",
            _ => GeminiModel == "gemini-3.8-flash"
                ? "Gemini 3.8 Flash (more accurate)"
                : "Gemini Flash-Lite (faster)"
        };

        /// <summary>
        /// A choice without a Gemini model matches on provider alone; the Gemini choices must also
        /// match the stored model.
        /// </summary>
        public bool IsActive =>
            Current.Provider == Provider && (GeminiModel == null || Current.GeminiModel == GeminiModel);

        public void Select()
        {
            Current.Provider = Provider;
            // A provider without a Gemini model keeps the stored GeminiModel, so switching back to
            // Gemini restores the last Gemini choice.
            if (GeminiModel != null) Current.GeminiModel = GeminiModel;
            Current.Save();
        }
    }

    public string Model { get; set; } = "gemma3:12b";

    /// <summary>
    /// A URL that fails to parse also counts as local.
    /// </summary>
    [JsonIgnore] public bool IsLocalOllama =>
        !Uri.TryCreate(OllamaUrl, UriKind.Absolute, out var u) || u.IsLoopback;

    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public string Provider { get; set; } = "ollama";
    public string GeminiModel { get; set; } = "gemini-3.5-flash-lite";
    public string GeminiKey { get; set; } = "";
    public string GrokModel { get; set; } = "grok-4-fast-non-reasoning";
    public string GrokKey { get; set; } = "";
    /// <summary>URL of the account service that a deployment build ships with;
    /// null in builds that ship none.</summary>
    public static readonly string? BundledCloudUrl = ReadCloudFile();

    /// <summary>Reads the URL from cloud.txt next to the exe, falling back to
    /// the CloudUrl assembly metadata when the file is missing.</summary>
    private static string? ReadCloudFile()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "cloud.txt");
            if (!File.Exists(path))
            {
                var bundled = typeof(Config).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                    .OfType<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "CloudUrl")?.Value;
                // Only values starting with "http" are used; trailing slashes are trimmed, so
                // "…/api/" and "…/api" give the same URL.
                return bundled?.StartsWith("http") == true ? bundled.TrimEnd('/') : null;
            }
            // A UTF-8 BOM in the file stays in the string as U+FEFF, which
            // survives Trim(); left in, it would end up encoded in the URL.
            var line = File.ReadAllLines(path)
                .Select(l => l.Trim().TrimStart('\uFEFF'))
                .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("#"));
            return line?.StartsWith("http") == true ? line.TrimEnd('/') : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Applied to both loaded and default settings, so a cloud build overrides Provider and
    /// AccountUrl in memory, and the next Save writes them to disk.
    /// </summary>
    private static Config CloudOnly(Config c)
    {
        // In a cloud build the account is always the provider, whatever
        // settings.json says.
        if (BundledCloudUrl != null) { c.Provider = "account"; c.AccountUrl = BundledCloudUrl; }
        return c;
    }

    /// <summary>Who to sign in to (BundledCloudUrl in a cloud build).</summary>
    public string AccountUrl { get; set; } = "";
    /// <summary>Set by signing in to the EkushAi service (account provider).</summary>
    public string AccountToken { get; set; } = "";
    public string AccountEmail { get; set; } = "";

    /// <summary>True in a cloud build until the user has signed in.</summary>
    [JsonIgnore] public bool NeedsSignIn => IsCloudBuild && AccountToken.Length == 0;

    public static bool IsCloudBuild => BundledCloudUrl != null;

    /// <summary>OutputLanguage.Id values the user enabled; ids this build
    /// doesn't know are ignored, and English is used if none remain.</summary>
    public List<string> EnabledLanguages { get; set; } = ["en", "bn"];
    /// <summary>The active target. String-typed like EnabledLanguages, so an
    /// unknown or disabled id falls back to the first enabled language
    /// instead of breaking deserialization.</summary>
    public string OutputLanguageId { get; set; } = "en";
    /// <summary>Language used for explain mode; Bangla by default.</summary>
    public string ExplainLanguageId { get; set; } = "bn";

    [JsonIgnore] public OutputLanguage ExplainLanguage => OutputLanguage.Find(ExplainLanguageId);

    [JsonIgnore] public OutputLanguage OutputLanguage
    {
        get
        {
            // Fall back if the stored id is unknown to this build or not
            // among the enabled languages.
            var enabled = EnabledLanguages.Where(id => OutputLanguage.All.Any(l => l.Id == id)).ToList();
            // With EnabledLanguages ["bn", "en"] and OutputLanguageId "fr", the result is Bangla;
            // with only unknown ids enabled, it is English.
            if (enabled.Count == 0) enabled.Add("en");
            return OutputLanguage.Find(enabled.Contains(OutputLanguageId) ? OutputLanguageId : enabled[0]);
        }
    }

    /// <summary>Short name of the active provider.</summary>
    [JsonIgnore] public string ShortLabel => Provider switch
    {
        "gemini" => GeminiModel == "gemini-3.8-flash" ? "Gemini 3.8" : "Gemini Lite",
        "grok" => "Grok",
        "account" => "Cloud",
        _ => "Office server"
    };

    [JsonIgnore] public string ActiveLabel => Provider switch
    {
        "gemini" => GeminiModel + " · Gemini",
        "grok" => GrokModel + " · Grok",
        "account" => "EkushAi" + (AccountEmail.Length > 0 ? " · " + AccountEmail : ""),
        _ => "Office server (" + Model + ")"
    };

    /// <summary>caret (text cursor), mouse, or window.</summary>
    public string OpenAt { get; set; } = "mouse";
    public bool RestoreClipboard { get; set; } = true;

    public long UpdateLastCheck { get; set; }
    public string UpdateVersion { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string UpdateNotified { get; set; } = "";

    static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveDor");
    static readonly string FilePath = Path.Combine(Dir, "settings.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Loaded once, on first use. Load never throws: a missing, unreadable or malformed file, or
    /// one holding JSON null, gives default settings.
    /// </summary>
    public static Config Current { get; } = Load();

    static Config Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return CloudOnly(JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), Json) ?? new());
        }
        catch { }
        return CloudOnly(new());
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Write errors are swallowed, so a failed save is lost without notice.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch { }
    }
}

/// <summary>Open-at-login registration.
///
/// A packaged install uses the StartupTask declared in its manifest;
/// Windows owns its on/off state, and a task the user disabled can only
/// be turned back on in Settings ▸ Apps ▸ Startup.
///
/// An unpackaged install uses a per-user Run entry, and clears the
/// entries left under older names.</summary>
static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "EkushAi";
    const string TaskId = "EkushAiStartup";

    static readonly string[] OldNames = ["21Ai", "Kothix", "TelveDor"];

    public static bool Enabled
    {
        get
        {
            if (Native.IsPackaged)
            {
                var state = StartupTaskFor().State;
                // A task Windows enables by policy also counts as on, though the user cannot
                // switch it off here.
                return state is Windows.ApplicationModel.StartupTaskState.Enabled
                    or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }

            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // An entry under any old name also reads as enabled, so an upgraded install shows as
            // on until the setter rewrites the key.
            return key?.GetValue(Name) != null || OldNames.Any(n => key?.GetValue(n) != null);
        }
        set
        {
            if (Native.IsPackaged)
            {
                var task = StartupTaskFor();
                if (!value)
                {
                    task.Disable();
                    return;
                }
                // A task the user disabled can't be re-enabled silently, so
                // open the Startup apps page for the user to switch it on.
                if (task.RequestEnableAsync().AsTask().GetAwaiter().GetResult()
                    is Windows.ApplicationModel.StartupTaskState.DisabledByUser)
                {
                    Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
                }
                return;
            }

            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
            // Old names are removed on every set, so at most one Run entry remains and the app
            // isn't launched twice at sign-in.
            foreach (var old in OldNames) run.DeleteValue(old, false);
            // The path is quoted so a path containing spaces still runs as one command.
            if (value) run.SetValue(Name, $"\"{Environment.ProcessPath}\"");
            else run.DeleteValue(Name, false);
        }
    }

    static Windows.ApplicationModel.StartupTask StartupTaskFor() =>
        Windows.ApplicationModel.StartupTask.GetAsync(TaskId).AsTask().GetAwaiter().GetResult();
}

/// <summary>Plain-text troubleshooting log: %APPDATA%\TelveDor\debug.log</summary>
static class DebugLog
{
    static readonly string FilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveDor", "debug.log");

    public static void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Once the log passes 200,000 bytes, it is deleted and restarted; the size is checked
            // before appending, so the file can exceed that by one line.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 200_000) File.Delete(FilePath);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }

    public static void Open()
    {
        // A first line is written so Notepad opens an existing file instead of asking to create
        // one.
        if (!File.Exists(FilePath)) Write("log started");
        try { Process.Start("notepad.exe", "\"" + FilePath + "\""); } catch { }
    }
}

/// <summary>Which app to paste back into, and where to pop up.</summary>
sealed record FocusContext(nint Window, Native.RECT Anchor, string Source = "mouse", string? SelectedText = null, bool SelectionEditable = true);
