using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;

namespace TelveDor;

/// Checks the account for a newer build and installs it on request. The
/// check runs at most once a day and silently does nothing if the account is
/// unreachable.
static class UpdateChecker
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static DispatcherTimer? timer;

    /// A newer build the user hasn't installed yet, with where to get it.
    public static (string version, string url)? Available { get; private set; }
    public static bool Installing { get; private set; }

    public static string Current
    {
        get
        {
            var v = typeof(UpdateChecker).Assembly.GetName().Version;
            return v == null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// Fires once (on this dispatcher) when a newer build is found in the background.
    public static event Action<string>? Found;
    /// Fires whenever Available changes (checked at startup, refreshed later).
    public static event Action? Changed;

    public static void Start()
    {
        if (!Config.IsCloudBuild) return;
        // A Store install is updated by Microsoft; this in-app updater is not
        // permitted there and its update folder would never take effect.
        if (Native.IsPackaged) return;
        var c = Config.Current;
        // The remembered update is dropped once the running build has caught up, e.g. stored 1.4.2
        // with Current 1.4.2.
        if (c.UpdateVersion is { Length: > 0 } v && IsNewer(v, Current) && IsHttps(c.UpdateUrl))
            Available = (v, c.UpdateUrl);
        // This is not awaited and runs now, so a due check doesn't wait for the first tick.
        _ = CheckIfDueAsync();
        timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += async (_, _) => await CheckIfDueAsync();
        timer.Start();
    }

    public static void OpenDownload()
    {
        if (Available is { } u)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.url) { UseShellExecute = true }); }
            catch { }
        }
    }

    /// Downloads the update, swaps it in and restarts. Returns null on success
    /// (the app then exits) or a short message that explains what went wrong.
    public static async Task<string?> InstallAsync()
    {
        // This guards against a second install starting while one is running.
        if (Available is not { } u || Installing) return null;
        Installing = true;
        try
        {
            if (!IsHttps(u.url))
                return "The update package looks wrong. Download it from the website instead.";
            // The checksum is only kept in memory, so after a restart it is
            // fetched again from the account before downloading.
            if (sha256.Length == 0)
                sha256 = await FetchSha256Async(u.version);
            if (sha256.Length == 0)
                return "The update package looks wrong. Download it from the website instead.";
            var dir = Path.Combine(Path.GetTempPath(), "SytaFen-update");
            // A stale folder is removed first, so extraction never meets files left from an
            // earlier attempt.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // The account serves the portable single-file executable; the
            // update is that file itself, so it is checked directly. A raw
            // .zip from a server that supports one is unpacked as well.
            bool isExe = new Uri(u.url).AbsolutePath
                .EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var download = Path.Combine(dir, isExe ? "SytaFen.exe" : "update.zip");
            using (var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var res = await dl.GetAsync(u.url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // The file is closed at the end of this block, before it is reopened for hashing.
                await using var file = File.Create(download);
                await res.Content.CopyToAsync(file);
            }
            // Check the download against the server's checksum. TLS already
            // authenticates the server; this checks the bytes.
            string actual = await Task.Run(() =>
            {
                using var fs = File.OpenRead(download);
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            });
            // Convert.ToHexString yields uppercase hex, so case is ignored when comparing with the
            // server's value.
            if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                return "The download was damaged. Try again later.";
            var source = download;
            if (!isExe)
            {
                var unpacked = Path.Combine(dir, "files");
                await Task.Run(() =>
                    System.IO.Compression.ZipFile.ExtractToDirectory(download, unpacked));
                source = Directory
                    .GetFiles(unpacked, "SytaFen.exe", SearchOption.AllDirectories)
                    .FirstOrDefault();
            }
            var dest = Environment.ProcessPath;
            if (source == null || dest == null)
                return "The update package looks wrong. Download it from the website instead.";

            // The running exe can't replace itself, so a tiny helper waits for
            // this process to exit, copies the new file over it, and restarts
            // the app.
            var script = Path.Combine(dir, "update.ps1");
            // The helper waits up to 30 s for exit, then retries the copy 40 times at 500 ms
            // (about 20 s) while the old exe is still locked. It then starts the app either way.
            File.WriteAllText(script, """
                param([int]$ProcId, [string]$Src, [string]$Dst)
                try { Wait-Process -Id $ProcId -Timeout 30 -ErrorAction SilentlyContinue } catch {}
                for ($i = 0; $i -lt 40; $i++) {
                    try { Copy-Item -LiteralPath $Src -Destination $Dst -Force -ErrorAction Stop; break }
                    catch { Start-Sleep -Milliseconds 500 }
                }
                Start-Process -FilePath $Dst
                """);
            // ArgumentList passes each argument separately, so paths with spaces stay intact.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass",
                                 "-WindowStyle", "Hidden", "-File", script,
                                 "-ProcId", Environment.ProcessId.ToString(),
                                 "-Src", source, "-Dst", dest },
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // The app has to exit so the helper can overwrite the exe.
            Application.Current.Shutdown();
            return null;
        }
        catch (Exception e) { return "Couldn't update: " + e.Message; }
        finally { Installing = false; }
    }

    static string sha256 = "";

    static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    static async Task<string> FetchSha256Async(string version)
    {
        var account = Config.Current.AccountUrl.Trim().TrimEnd('/');
        using var doc = JsonDocument.Parse(
            await Http.GetStringAsync(account + "/api/v1/version?format=exe"));
        // The checksum counts only when the server still lists the version being installed.
        // Otherwise it comes back empty and the install is refused.
        return doc.RootElement.TryGetProperty("windows", out var w)
            && w.TryGetProperty("version", out var v) && v.GetString() == version
            && w.TryGetProperty("sha256", out var h)
            ? h.GetString() ?? "" : "";
    }

    static async Task CheckIfDueAsync()
    {
        var c = Config.Current;
        // 86400 seconds is one day. The timer ticks hourly, so a due check runs within an hour of
        // falling due, and a zero last-check time makes it run at once.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - c.UpdateLastCheck < 86400) return;
        try
        {
            var account = c.AccountUrl.Trim().TrimEnd('/');
            using var doc = JsonDocument.Parse(
                await Http.GetStringAsync(account + "/api/v1/version?format=exe"));
            // This is stamped only after the fetch and parse succeed, so an unreachable account is
            // retried on the next hourly tick.
            c.UpdateLastCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (doc.RootElement.TryGetProperty("windows", out var w)
                && w.GetProperty("version").GetString() is { Length: > 0 } version
                && w.GetProperty("url").GetString() is { Length: > 0 } url
                && IsHttps(url)
                && IsNewer(version, Current))
            {
                Available = (version, url);
                sha256 = w.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
                c.UpdateVersion = version;
                c.UpdateUrl = url;
                // UpdateNotified is saved, so Found fires once per version, even across restarts.
                bool first = c.UpdateNotified != version;
                c.UpdateNotified = version;
                c.Save();
                Changed?.Invoke();
                if (first) Found?.Invoke(version);
            }
            else
            {
                // A missing entry, a non-https link or a version that isn't newer all clear the
                // remembered update.
                Available = null;
                c.UpdateVersion = "";
                c.Save();
                Changed?.Invoke();
            }
        }
        catch { /* no account, offline, or it isn't reachable; check again later */ }
    }

    /// True when version a is newer than version b, comparing numeric parts.
    public static bool IsNewer(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.10" is newer
            // than "1.9".
            int va = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
            int vb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
            if (va != vb) return va > vb;
        }
        return false;
    }
}
