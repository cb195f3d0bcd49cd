/*
 * The installed launcher lives in `ReBlocks` under the user's local application data. This class
 * points the URL handler at it, reads and downloads the website's release, copies the running
 * launcher outside the install folder to apply an update, and runs that `--update` step.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ReBlocksLauncher;

internal static class Installer
{
    internal static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReBlocks");
    internal static readonly string InstalledLauncher = Path.Combine(
        InstallRoot, Path.GetFileName(Application.ExecutablePath));
    internal static bool IsInstalledCopy => string.Equals(
        Path.GetFullPath(Application.ExecutablePath), InstalledLauncher, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Three parts, because `UpdateBeforePlayAsync` compares it with three-part release versions.
    /// </summary>
    internal static Version Current
    {
        get
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart);
        }
    }
    /// <summary>
    /// Lets a loopback http origin run the update path, for tests against a local website.
    /// </summary>
    internal static bool Testing => Environment.GetEnvironmentVariable("REBLOCKS_TESTING") == "1";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal sealed record Release(string Version, string Sha256, long Size)
    {
        public Version Parsed => new(Version);
    }

    /// <summary>
    /// Writes the same keys as `LauncherWindow.RegisterProtocol`, pointing at `launcher`.
    /// </summary>
    internal static void RegisterProtocol(RegistryKey root, string launcher)
    {
        using RegistryKey key = root.CreateSubKey(@"Software\Classes\reblocks")!;
        key.SetValue("", "URL:ReBlocks Launcher");
        key.SetValue("URL Protocol", "");
        using RegistryKey icon = key.CreateSubKey("DefaultIcon")!;
        icon.SetValue("", $"\"{launcher}\",0");
        using RegistryKey command = key.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", $"\"{launcher}\" \"%1\"");
    }

    /// <summary>
    /// A 404 (no release) or a failed request throws HttpRequestException, which the caller reads
    /// as "no update".
    /// </summary>
    internal static async Task<Release> ReadReleaseAsync(HttpClient http, Uri endpoint) =>
        await http.GetFromJsonAsync<Release>(new Uri(endpoint, "api/launcher/release"), Json)
            ?? throw new InvalidDataException("The website returned an empty release.");

    /// <summary>
    /// Streams the release into a new temporary folder, reporting each new whole percent of its
    /// announced size, and returns the archive's path.
    /// </summary>
    internal static async Task<string> DownloadAsync(
        HttpClient http, Uri endpoint, Release release, Action<int> progress)
    {
        using HttpResponseMessage response = await http.GetAsync(
            new Uri(endpoint, "api/launcher/download"), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        string archive = Path.Combine(
            Directory.CreateTempSubdirectory("ReBlocks-download-").FullName, "ReBlocks.zip");
        using Stream body = await response.Content.ReadAsStreamAsync();
        using FileStream file = File.Create(archive);
        byte[] buffer = new byte[81920];
        long received = 0;
        int reported = -1;
        for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0;)
        {
            await file.WriteAsync(buffer, 0, read);
            received += read;
            int percent = (int)Math.Min(100, received * 100 / Math.Max(release.Size, 1));
            if (percent != reported) progress(reported = percent);
        }
        return archive;
    }

    /// <summary>
    /// The exe alone cannot start on .NET Framework, so its .config and the DLLs beside it come
    /// along. Returns the copied exe.
    /// </summary>
    internal static string CopyOutsideInstall()
    {
        string target = Directory.CreateTempSubdirectory("ReBlocks-updater-").FullName;
        foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory))
        {
            if (Path.GetExtension(file).ToLowerInvariant() is ".exe" or ".config" or ".dll")
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        return Path.Combine(target, Path.GetFileName(Application.ExecutablePath));
    }

    /// <summary>
    /// The `--update` step: waits for the launcher that downloaded the archive, checks its size and
    /// hash, installs it over InstallRoot, points the URL handler at the installed launcher and
    /// starts it with the link. Any failure stops here with an error box naming the version.
    /// </summary>
    internal static void ApplyUpdate(
        string archive, string sha256, string size, string version, string processId, string link)
    {
        try
        {
            try
            {
                using Process previous = Process.GetProcessById(int.Parse(processId, CultureInfo.InvariantCulture));
                previous.WaitForExit();
            }
            catch (ArgumentException) { /* It has exited already. */ }
            using (FileStream stream = File.OpenRead(archive))
            {
                if (stream.Length != long.Parse(size, CultureInfo.InvariantCulture) ||
                    !Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download does not match the release.");
            }
            ZipFile.ExtractToDirectoryAsync(archive, InstallRoot, true).GetAwaiter().GetResult();
            File.Delete(archive);
            RegisterProtocol(Registry.CurrentUser, InstalledLauncher);
            ProcessStartInfo start = new(InstalledLauncher) { UseShellExecute = false, WorkingDirectory = InstallRoot };
            start.ArgumentList.Add(link);
            Process.Start(start)?.Dispose();
        }
        catch (Exception error)
        {
            MessageBox.Show($"ReBlocks {version} could not be installed. {error.Message}",
                "ReBlocks update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
