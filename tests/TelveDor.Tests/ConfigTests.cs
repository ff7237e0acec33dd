/*
 * Tests settings behaviour that needs no server: choosing an AI from the tray, the fallback for
 * the output language, the debug log's size cap, version comparison and when the app installs
 * itself. The tests change Config.Current, which every test shares, and some set values back at
 * the end.
 */
namespace TelveDor.Tests;

public class ConfigTests
{
    [Fact]
    public void ChoosingAnAiFromTheTrayMovesTheCheckAndIsSaved()
    {
        var c = Config.Current;
        // The Ollama model is set first so that the Ollama choice's title below can show it.
        c.Model = "gemma3:12b";
        Config.Choices.Single(x => x.Id == "gemini-flash").Select();
        // Selecting a choice leaves it as the only active one and saves the provider to the
        // settings file.
        Assert.Equal(["gemini-flash"], Config.Choices.Where(x => x.IsActive).Select(x => x.Id));
        Assert.Equal("Gemini", AI.PlaceName);
        Assert.Equal("Gemini 3.8", c.ShortLabel);

        Config.Choices.Single(x => x.Id == "ollama").Select();
        Assert.Equal(["ollama"], Config.Choices.Where(x => x.IsActive).Select(x => x.Id));
        Assert.Equal("Office server (gemma3:12b)", Config.Choices.Single(x => x.Id == "ollama").Title);
        Assert.Equal("Office server", AI.PlaceName);
        Assert.Contains("\"Provider\": \"ollama\"", File.ReadAllText(Setup.SettingsFile));

        // Switching back to Gemini from a choice without a model restores the last Gemini model.
        Assert.Equal("gemini-3.8-flash", c.GeminiModel);
        Config.Choices.Single(x => x.Id == "gemini-lite").Select();
        Assert.Equal("Gemini Flash-Lite (faster)", Config.Choices.Single(x => x.IsActive).Title);
    }

    [Fact]
    public void OutputLanguageFallsBackToTheFirstEnabledLanguageThisBuildKnows()
    {
        var c = Config.Current;
        // Each step changes the enabled list or the chosen id. A known, enabled id is kept;
        // otherwise the first enabled id this build knows is used, and English when none is known.
        // The last two lines set English first again.
        c.EnabledLanguages = ["bn", "en"];
        c.OutputLanguageId = "en";
        Assert.Equal("en", c.OutputLanguage.Id);
        c.OutputLanguageId = "fr";          // known, not enabled
        Assert.Equal("bn", c.OutputLanguage.Id);
        c.EnabledLanguages = ["xx", "fr"];
        c.OutputLanguageId = "xx";          // enabled, unknown
        Assert.Equal("fr", c.OutputLanguage.Id);
        c.EnabledLanguages = ["xx"];        // nothing known: English
        Assert.Equal("en", c.OutputLanguage.Id);
        c.EnabledLanguages = ["en", "bn"];
        c.OutputLanguageId = "en";
    }

    [Fact]
    public void DebugLogAppendsAndStartsAgainPastItsSize()
    {
        string log = Path.Combine(Setup.ConfigHome, "TelveDor", "debug.log");
        DebugLog.Write("panel opened at caret");
        Assert.EndsWith("panel opened at caret" + Environment.NewLine, File.ReadAllText(log));

        // A file of 200,001 characters is past the log's size, so the next write starts the file
        // over instead of appending.
        File.WriteAllText(log, new string('x', 200_001));
        DebugLog.Write("after");
        Assert.DoesNotContain("x", File.ReadAllText(log));
    }

    [Fact]
    public void NewerVersionsCompareByNumber()
    {
        // Parts compare as numbers, so 1.10 is newer than 1.9, and 1.2 is not newer than 1.2.0.
        Assert.True(UpdateChecker.IsNewer("1.10", "1.9"));
        Assert.True(UpdateChecker.IsNewer("2", "1.9.9"));
        Assert.False(UpdateChecker.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdateChecker.IsNewer("1.4.1", "1.4.2"));
    }

    [Fact]
    public void OnlyASingleFileBuildOutsideTheInstallFolderInstalls()
    {
        string downloaded = Path.Combine(Path.GetTempPath(), "Downloads", "EkushAi.exe");
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "EkushAi", "EkushAi.exe");
        // Only a single-file build that is not packaged, not started with --installed and not
        // already under LocalAppData Programs EkushAi installs.
        Assert.True(Installer.ShouldInstall([], downloaded, singleFile: true, packaged: false));
        Assert.False(Installer.ShouldInstall(["--installed"], downloaded, singleFile: true, packaged: false));
        Assert.False(Installer.ShouldInstall([], installed, singleFile: true, packaged: false));
        Assert.False(Installer.ShouldInstall([], downloaded, singleFile: true, packaged: true));
        // This test run, like dotnet run, is not a single file.
        Assert.False(Installer.ShouldInstall([]));
    }
}
