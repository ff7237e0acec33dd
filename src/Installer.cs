using System.Diagnostics;
using System.IO;

namespace TelveDor;

/// <summary>
/// Installs the portable single-file build for this user: a copy in
/// %LOCALAPPDATA%\Programs\EkushAi, started from there, so the file in Downloads can go.
/// </summary>
internal static class Installer
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EkushAi");

    public static bool ShouldInstall(string[] args) =>
        ShouldInstall(args, Environment.ProcessPath,
            // A single-file build has no assembly files on disk, so their location is empty.
            typeof(Installer).Assembly.Location.Length == 0, Native.IsPackaged);

    /// <summary>
    /// Installs only a single-file, unpackaged exe run from outside the install folder, and not
    /// the copy the install itself started (--installed); anything else runs where it is.
    /// </summary>
    internal static bool ShouldInstall(string[] args, string? exe, bool singleFile, bool packaged) =>
        singleFile && !packaged && exe is not null && !args.Contains("--installed")
        && !Path.GetFullPath(exe).StartsWith(Path.GetFullPath(Dir) + Path.DirectorySeparatorChar,
                                             StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the running exe, and the cloud.txt beside it, into the install folder, then starts
    /// the installed copy. Null on success, else a short reason.
    /// </summary>
    public static string? Run()
    {
        string exe = Environment.ProcessPath!;
        string installed = Path.Combine(Dir, "EkushAi.exe");
        try
        {
            Directory.CreateDirectory(Dir);
            File.Copy(exe, installed, true);
            string cloud = Path.Combine(Path.GetDirectoryName(exe)!, "cloud.txt");
            if (File.Exists(cloud)) File.Copy(cloud, Path.Combine(Dir, "cloud.txt"), true);
            Process.Start(new ProcessStartInfo(installed, "--installed") { WorkingDirectory = Dir });
            return null;
        }
        // A running exe can't be overwritten (ERROR_SHARING_VIOLATION): the installed EkushAi is open.
        catch (IOException e) when ((e.HResult & 0xFFFF) == 32) { return "the installed EkushAi is running."; }
        catch (Exception e) { return e.Message; }
    }
}
