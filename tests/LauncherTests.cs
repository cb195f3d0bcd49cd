/*
 * Drives the built launcher (src/bin/Debug/net48, with the client stand-in that start.sh builds
 * into it) as the program itself is joined: each launch runs under Mono in a session of its own,
 * so that disposing it ends every process it started, with a temporary HOME (Mono's registry and
 * the install folder) and TMPDIR. Mono's --trace of MessageBox.Show prints each error box's text.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace ReBlocksLauncher.Tests;

/// <summary>
/// A copy of the launcher whose origin is a stand-in website on port 5091, which also serves that
/// copy, zipped, as release 1.0.0.
/// </summary>
public sealed class Site : IDisposable
{
    public const string Origin = "http://127.0.0.1:5091/";
    public static readonly string Repository =
        Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string Folder = NewFolder();
    public readonly string App;
    public readonly string Release;
    private readonly Process website;

    public Site()
    {
        App = CopyApp(Origin);
        Release = Path.Combine(Folder, "release.zip");
        ZipFile.CreateFromDirectory(App, Release);
        website = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Repository}/stubs/website/bin/Debug/net10.0/website.dll\" --urls {Origin} " +
            $"--release \"{Release}\" --version 1.0.0 --Logging:LogLevel:Default=Warning") { UseShellExecute = false })!;
        Curl($"--retry 30 --retry-connrefused --retry-delay 1 {Origin}api/launcher/release");
    }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "reblocks-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string CopyApp(string origin)
    {
        string source = Path.Combine(Repository, "src/bin/Debug/net48");
        string app = Path.Combine(NewFolder(), "app");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = app + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        File.WriteAllText(Path.Combine(app, "launcher.json"), $"{{\"origin\": \"{origin}\"}}");
        return app;
    }

    /// <summary>
    /// The website's Play button: keeps the session and answers its Play link.
    /// </summary>
    public string Play(string session)
    {
        string file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, session);
        return Curl($"-H Content-Type:application/json --data-binary @{file} {Origin}play");
    }

    /// <summary>
    /// Requests go through curl: HttpClient requests from this test process were seen to hang
    /// under Mono while launches ran.
    /// </summary>
    private static string Curl(string arguments)
    {
        using Process curl = Process.Start(new ProcessStartInfo("curl", "-s -f " + arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        string output = curl.StandardOutput.ReadToEnd();
        curl.WaitForExit();
        Assert.Equal(0, curl.ExitCode);
        return output;
    }

    public void Dispose()
    {
        website.Kill();
        website.Dispose();
        Directory.Delete(Folder, true);
        Directory.Delete(Path.GetDirectoryName(App)!, true);
    }
}

/// <summary>
/// One launcher process tree; its output, the client stand-in's among it, goes to a log file.
/// </summary>
public sealed class Launch : IDisposable
{
    public readonly string Home;
    private readonly Process process;
    private readonly string log;
    private int read;

    public Launch(string app, string? home, bool testing, params string[] arguments)
    {
        Home = home ?? Site.NewFolder();
        log = Path.Combine(Home, "launch.log");
        ProcessStartInfo start = new("sh",
            "-c 'exec setsid mono --trace=M:System.Windows.Forms.MessageBox:Show \"$@\" > \"$LAUNCH_LOG\" 2>&1' sh " +
            string.Join(" ", arguments.Prepend(app + "/ReBlocksLauncher.exe").Select(argument => $"\"{argument}\"")))
        {
            UseShellExecute = false,
        };
        start.EnvironmentVariables["LAUNCH_LOG"] = log;
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["TMPDIR"] = Home;
        start.EnvironmentVariables["MONO_CONFIG"] = Path.Combine(Site.Repository, "stubs/kernel32/bin/mono-config");
        start.EnvironmentVariables["REBLOCKS_TESTING"] = testing ? "1" : "0";
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        process = Process.Start(start)!;
    }

    public string InstallRoot => Path.Combine(Home, ".local/share/ReBlocks");

    public string Handler() => File.ReadAllText(Path.Combine(Home,
        ".mono/registry/CurrentUser/software/classes/reblocks/shell/open/command/values.xml"));

    /// <summary>
    /// The first output line that holds `text`, waiting up to a minute for it.
    /// </summary>
    public string WaitFor(string text)
    {
        string[] lines = Array.Empty<string>();
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(100))
        {
            lines = File.Exists(log) ? File.ReadAllLines(log) : lines;
            int found = Array.FindIndex(lines, read, line => line.Contains(text));
            if (found >= 0)
            {
                read = found + 1;
                return lines[found];
            }
        }
        throw new TimeoutException($"No line with \"{text}\" after line {read} of:\n" + string.Join("\n", lines));
    }

    public void WaitForExit() => Assert.True(process.WaitForExit(60000), "The launcher did not close.");

    public void Dispose()
    {
        using (Process kill = Process.Start("kill", $"-KILL -- -{process.Id}")!) kill.WaitForExit();
        process.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
