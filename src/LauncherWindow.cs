/*
 * Runs the desktop side of website Play. With no link it only registers the `reblocks` URL
 * handler. With a link it checks the origin in launcher.json and the ticket, then may hand off to
 * a newer launcher, redeems the ticket and starts the verified client. `StartGameAsync` builds the
 * session map (bundled, uploaded, placeholder for multiplayer, or a copy with hat meshes) and the
 * Lua bootstrap argument. It then polls the client until its viewport appears and passes the
 * process, job handle, connection and cleanup to a `PlayerWindow`, which becomes the application's
 * main form before this window closes.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace ReBlocksLauncher;

internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// Kept so a successful launch can make the game window the context's main form, which lets the
    /// application outlive this window.
    /// </summary>
    private readonly ApplicationContext context;
    /// <summary>
    /// Status line under the progress bar; `SetStage` rewrites it at each step.
    /// </summary>
    private readonly Label status = new() { AutoSize = false, ForeColor = Color.FromArgb(30, 60, 92) };
    private readonly ProgressBar progress = new() { AccessibleName = "Game loading progress" };
    /// <summary>
    /// Base folder for launcher.json, the clients, places and hats folders, so paths never depend
    /// on the current directory.
    /// </summary>
    private static readonly string root = AppContext.BaseDirectory;
    /// <summary>
    /// The only era this launcher plays: `StartGameAsync` rejects any other place era, and Studio
    /// always opens this client.
    /// </summary>
    internal const string PlayEra = "2010";
    private const int MaxPlaceBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Longest base64 text that can decode to MaxPlaceBytes: 10485760 bytes gives (10485762 / 3) *
    /// 4 = 13981016 characters. A longer string is rejected before decoding.
    /// </summary>
    private const int MaxPlaceBase64Length = ((MaxPlaceBytes + 2) / 3) * 4;
    /// <summary>
    /// Web defaults match camelCase JSON properties to these PascalCase records without regard to
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared client for ticket redemption and hat downloads. Redirects and cookies are off, so
    /// each request goes only to the URI built from the configured origin. The 16 MiB buffer still
    /// holds a maximal 13981016-character base64 place plus the rest of the response.
    /// </summary>
    private static readonly HttpClient Http = new(
        new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = 16 * 1024 * 1024,
    };

    private sealed record LauncherConfig(string? Origin);
    /// <summary>
    /// Body returned when a ticket is redeemed; `LaunchAsync` rejects it when Place or User is
    /// missing, and the other members may be null.
    /// </summary>
    private sealed record JoinResponse(
        Place Place, Player User, LegacyHat[]? LegacyHats, Multiplayer? Multiplayer,
        string? PlaceData, AvatarAppearance? Avatar);
    private sealed record AvatarAppearance(AvatarColors Colors);
    private sealed record AvatarColors(Dictionary<string, string>? Parts);
    private sealed record Multiplayer(string Token, int GameId);
    /// <summary>
    /// Parts counts downloadable pieces of a catalog hat; entries made after installation set it to
    /// 0.
    /// </summary>
    private sealed record LegacyHat(string Key, string Mount, int Parts = 0);
    private sealed record Place(string Name, string Era, string Map);
    private sealed record Player(
        string Username, bool Verified, bool OfficialAdmin, bool IsStaff);
    private sealed record BuildConfig(string Era, string Sha256);

    /// <summary>
    /// With a link the window redeems it once shown; without one it only registers the URL handler.
    /// Either path ends by closing this window.
    /// </summary>
    public LauncherWindow(ApplicationContext context, string? initialLink)
    {
        this.context = context;
        Text = "ReBlocks Launcher";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ClientSize = new Size(420, 137);
        BackColor = Color.FromArgb(235, 241, 248);
        Font = new Font("Segoe UI", 10f);
        Controls.Add(new Label
        {
            Text = "ReBlocks",
            Bounds = new Rectangle(22, 16, 376, 38),
            ForeColor = Color.FromArgb(23, 49, 77),
            Font = new Font("Segoe UI", 22f, FontStyle.Bold),
        });
        progress.SetBounds(22, 63, 376, 19);
        status.SetBounds(22, 93, 376, 34);
        Controls.AddRange(new Control[] { progress, status });
        Shown += async (_, _) =>
        {
            if (initialLink is not null)
            {
                await LaunchAsync(initialLink);
            }
            else
            {
                await InstallProtocolAsync();
            }
        };
    }

    /// <summary>
    /// Values must stay within the bar's default 0–100 range, or setting Value throws.
    /// </summary>
    private void SetStage(int value, string message)
    {
        progress.Style = ProgressBarStyle.Continuous;
        progress.Value = value;
        status.Text = message;
    }

    /// <summary>
    /// Registration runs even for a first start without a link, so a later website Play click opens
    /// this launcher.
    /// </summary>
    private async Task InstallProtocolAsync()
    {
        try
        {
            SetStage(20, "Setting up website Play…");
            // Yields once so the form can paint the first stage before the synchronous file and
            // registry work runs.
            await Task.Yield();
            // Called only to validate launcher.json; a bad origin throws here, so no handler is
            // registered and the error message is shown.
            Endpoint();
            if (Installer.IsInstalledCopy)
            {
                Installer.RegisterProtocol(Registry.CurrentUser, Installer.InstalledLauncher);
            }
            else
            {
                RegisterProtocol();
            }
            SetStage(100, "Ready. Choose a game on the ReBlox website.");
            await Task.Delay(900);
        }
        catch (Exception error)
        {
            ShowLaunchError(error);
        }
        // Runs after success or after the error box, so this mode never keeps a window open.
        Close();
    }

    /// <summary>
    /// Returns true when another process now owns the link, and the caller must then close without
    /// playing. Any false return means play continues with this copy.
    /// </summary>
    private async Task<bool> UpdateBeforePlayAsync(Uri endpoint, string link)
    {
        // Plain-HTTP origins (loopback only) skip updates unless `Installer.Testing` is set.
        if (endpoint.Scheme != Uri.UriSchemeHttps && !Installer.Testing) return false;
        Installer.Release release;
        try { release = await Installer.ReadReleaseAsync(Http, endpoint); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return false; }
        // An installed copy updates only when the release is strictly newer than its own version.
        if (Installer.IsInstalledCopy && release.Parsed <= Installer.Current) return false;
        // When a separate copy is running and the installed launcher is already at the release
        // version or newer, the URL handler is pointed back at that copy and the link is passed to
        // it. Example: installed 1.4.0 against release 1.3.2 hands off without downloading.
        if (!Installer.IsInstalledCopy && File.Exists(Installer.InstalledLauncher))
        {
            var installed = FileVersionInfo.GetVersionInfo(Installer.InstalledLauncher);
            if (installed is not null && new Version(
                installed.FileMajorPart, installed.FileMinorPart, installed.FileBuildPart) >= release.Parsed)
            {
                Installer.RegisterProtocol(Registry.CurrentUser, Installer.InstalledLauncher);
                ProcessStartInfo current = new(Installer.InstalledLauncher)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Installer.InstallRoot,
                };
                current.ArgumentList.Add(link);
                Process.Start(current)?.Dispose();
                return true;
            }
        }
        progress.Style = ProgressBarStyle.Continuous;
        // The download gets its own client with no timeout, because the shared client's 10 seconds
        // and buffer limit would cut off a full archive.
        HttpClient downloader = new() { Timeout = Timeout.InfiniteTimeSpan };
        string archive = await Installer.DownloadAsync(
            downloader, endpoint, release,
            percent => BeginInvoke(() => SetStage(5 + (percent * 50 / 100),
                $"Downloading ReBlocks {release.Version}… {percent}%")));
        // The update is applied by a copy of the launcher started from outside the install folder.
        // It receives the archive, expected hash, size, version, this process id and the original
        // link in that fixed order.
        ProcessStartInfo handoff = new(Installer.CopyOutsideInstall()) { UseShellExecute = false };
        foreach (string argument in new[] { "--update", archive, release.Sha256,
            release.Size.ToString(CultureInfo.InvariantCulture), release.Version,
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture), link })
        {
            handoff.ArgumentList.Add(argument);
        }
        Process.Start(handoff)?.Dispose();
        return true;
    }

    /// <summary>
    /// Registers the handler for the current user only and points it at the running executable.
    /// </summary>
    private static void RegisterProtocol()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\reblocks")!;
        key.SetValue("", "URL:ReBlocks Launcher");
        // The empty "URL Protocol" value marks the key as a URL scheme handler; the quoted "%1" in
        // the command passes the whole link as one argument.
        key.SetValue("URL Protocol", "");
        using RegistryKey icon = key.CreateSubKey("DefaultIcon")!;
        icon.SetValue("", $"\"{Application.ExecutablePath}\",0");
        using RegistryKey command = key.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", $"\"{Application.ExecutablePath}\" \"%1\"");
    }

    /// <summary>
    /// The origin must be an absolute HTTPS address, or HTTP on a loopback host. It may carry no
    /// user info, query or fragment, and its path must be exactly "/". Anything else, including a
    /// missing or unreadable launcher.json, stops the launch with the configuration message or the
    /// read error.
    /// </summary>
    private static Uri Endpoint()
    {
        LauncherConfig? config = JsonSerializer.Deserialize<LauncherConfig>(
            File.ReadAllText(Path.Combine(root, "launcher.json")), Json);
        if (!Uri.TryCreate(config?.Origin, UriKind.Absolute, out Uri? endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttps &&
             (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback)) ||
             endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 ||
             endpoint.Fragment.Length > 0 || endpoint.AbsolutePath != "/")
        {
            throw new InvalidOperationException("Set a valid website origin in launcher.json.");
        }
        return endpoint;
    }

    /// <summary>
    /// Order matters: the link is checked before any network call, the update check runs before
    /// redeeming, and the one-time ticket is spent only once this build will play.
    /// </summary>
    private async Task LaunchAsync(string link)
    {
        try
        {
            SetStage(5, "Checking for a ReBlocks update…");
            Uri endpoint = Endpoint();
            string ticket = ReadTicket(link, endpoint);
            if (await UpdateBeforePlayAsync(endpoint, link))
            {
                // Another launcher process now handles the same link, so this one ends without
                // redeeming the ticket.
                Close();
                return;
            }
            SetStage(25, "Checking your Play ticket…");
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                new Uri(endpoint, "api/launcher/redeem"), new { ticket });
            // A 401 is turned into a clear message before EnsureSuccessStatusCode, which would
            // otherwise report only a generic HTTP failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("This ticket expired or was already used. Click Play on the website again.");
            response.EnsureSuccessStatusCode();
            JoinResponse join = await response.Content.ReadFromJsonAsync<JoinResponse>(Json)
                ?? throw new InvalidOperationException("The website returned an empty session.");
            if (join.Place is null || join.User is null)
                throw new InvalidOperationException("The website returned an incomplete session.");
            Place place = join.Place;
            SetStage(45, $"Preparing {place.Name}…");
            await StartGameAsync(
                place, join.User, endpoint, join.LegacyHats ?? Array.Empty<LegacyHat>(),
                join.Multiplayer, join.PlaceData, join.Avatar?.Colors?.Parts);
        }
        catch (Exception error)
        {
            ShowLaunchError(error);
            Close();
        }
    }

    private void ShowLaunchError(Exception error) =>
        MessageBox.Show(this, error.Message, "ReBlocks could not open",
            MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// The link must use the reblocks scheme with host `join`, no port, user info, fragment or
    /// path, and at most 2048 characters. Its query must hold exactly two keys: `ticket`, 48
    /// lowercase hex characters, and `api`, equal to the configured origin. Example: a link whose
    /// api names a different site fails even with a well-formed ticket.
    /// </summary>
    private static string ReadTicket(string link, Uri endpoint)
    {
        if (link.Length > 2048 ||
            !Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != "reblocks" || uri.Host != "join" || !uri.IsDefaultPort ||
            uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 ||
            uri.AbsolutePath is not ("" or "/"))
            throw new InvalidOperationException("Open a valid ReBlocks Play link from the website.");
        NameValueCollection values = HttpUtility.ParseQueryString(uri.Query);
        string? ticket = values["ticket"];
        if (values.Count != 2 ||
            ticket is null ||
            !Regex.IsMatch(ticket, @"\A[0-9a-f]{48}\z") || !Uri.TryCreate(values["api"], UriKind.Absolute, out Uri? api) || api != endpoint)
            throw new InvalidOperationException("This Play link is for a different website or has an invalid ticket.");
        return ticket;
    }

    /// <summary>
    /// Runs synchronously, waiting on the build check with GetResult, and shows errors in an
    /// ownerless message box because no launcher window exists here.
    /// </summary>
    internal static void OpenStudio()
    {
        try
        {
            Uri endpoint = Endpoint();
            using OpenFileDialog dialog = new()
            {
                Title = "Open a local place in ReBlox Studio",
                Filter = "Classic Roblox places (*.rbxl;*.rbxlx)|*.rbxl;*.rbxlx",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            string clientDirectory = Path.Combine(root, "clients", PlayEra);
            // The executable is started only after its hash matches the manifest; the chosen place
            // file is its single argument.
            ProcessStartInfo editor = new(VerifyBuildAsync(clientDirectory, PlayEra).GetAwaiter().GetResult())
            {
                WorkingDirectory = clientDirectory,
                UseShellExecute = false,
            };
            editor.ArgumentList.Add(dialog.FileName);
            using Process client = Process.Start(editor) ?? throw new InvalidOperationException("The Studio editor could not open.");
            using Process? dashboard = Process.Start(new ProcessStartInfo(new Uri(endpoint, "/create").AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "ReBlox Studio could not open",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Hashes the client executable with SHA-256 and compares the hex text, ignoring case, with
    /// build.json. Both the era and the hash must match, and a missing or unreadable manifest also
    /// fails. Returns the executable path to start.
    /// </summary>
    private static async Task<string> VerifyBuildAsync(string directory, string era)
    {
        string program = Path.Combine(directory, "RobloxApp.exe");
        string json = await File.ReadAllTextAsync(
            Path.Combine(directory, "build.json")).ConfigureAwait(false);
        BuildConfig? manifest = JsonSerializer.Deserialize<BuildConfig>(json, Json);
        using FileStream executable = File.OpenRead(program);
        string hash = Convert.ToHexString(
            await SHA256.HashDataAsync(executable).ConfigureAwait(false));
        if (manifest?.Era != era || !hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The client build did not match its package manifest.");
        }
        return program;
    }

    /// <summary>
    /// Validates the session data, prepares the map and bootstrap script, starts the client, then
    /// waits for its viewport. Until the PlayerWindow takes over, every failure path disposes the
    /// connection, releases or kills the client and deletes the temporary map.
    /// </summary>
    private async Task StartGameAsync(
        Place place, Player player, Uri site, LegacyHat[] hats,
        Multiplayer? multiplayer, string? placeData,
        Dictionary<string, string>? colors)
    {
        if (place.Era != PlayEra) throw new InvalidOperationException("This launcher plays games on the 2010 client. Update the launcher from the website.");
        Dictionary<string, string>? catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(root, "places", "places.json")), Json);
        string map = place.Map;
        // The map must be one of the values listed in places.json and a plain name of letters,
        // digits and hyphens ending in .rbxl, so it cannot name a path outside the places folder.
        if (catalog is null || map is null || !catalog.ContainsValue(map) ||
            !Regex.IsMatch(map, @"\A[A-Za-z0-9-]+\.rbxl\z"))
            throw new InvalidOperationException("This game does not have a local map in the launcher.");
        string directory = Path.Combine(root, "clients", place.Era);
        string program = await VerifyBuildAsync(directory, place.Era);
        ProcessStartInfo start = new(program) { WorkingDirectory = directory, UseShellExecute = false };

        // The name is later placed inside single quotes in the Lua argument, so only letters,
        // digits and underscores of 3 to 20 characters are accepted.
        if (!Regex.IsMatch(player.Username, @"\A[A-Za-z0-9_]{3,20}\z")) throw new InvalidOperationException("The website returned an invalid player name.");
        if (!File.Exists(Path.Combine(directory, "content", "reblocks-solo.lua"))) throw new InvalidOperationException("The solo bootstrap is missing. Re-extract the launcher ZIP.");
        string mapPath = Path.Combine(root, "places", map);
        List<LegacyHat> installed = await InstallHatsAsync(directory, site, hats);
        // Builds Lua table entries, for example {'archive-12','head'},{'catalog-7-…-1','torso'},
        // later wrapped in one more pair of braces.
        string hatArguments = string.Join(
            ",", installed.Select(hat => $"{{'{hat.Key}','{hat.Mount}'}}"));
        string? sessionMap = null;
        // An uploaded place replaces the bundled map. It is length-checked before decoding,
        // size-checked after, and written into its own temporary folder so cleanup can remove
        // both.
        if (placeData is not null)
        {
            if (place.Era != PlayEra || multiplayer is not null || placeData.Length > MaxPlaceBase64Length)
                throw new InvalidDataException("The website returned an invalid uploaded place.");
            byte[] placeBytes = Convert.FromBase64String(placeData);
            if (placeBytes.Length > MaxPlaceBytes)
                throw new InvalidDataException("The published place is too large.");
            DirectoryInfo temporary = Directory.CreateTempSubdirectory("ReBlocks-published-");
            sessionMap = Path.Combine(temporary.FullName, "Published-Place.rbxl");
            try
            {
                await File.WriteAllBytesAsync(sessionMap, placeBytes);
            }
            catch
            {
                RemoveSessionMap(sessionMap); throw;
            }
            // `map` becomes the temporary file name because the client's window title is later
            // matched against it.
            mapPath = sessionMap; map = Path.GetFileName(sessionMap);
        }
        DedicatedConnection? connection = null;
        // Multiplayer starts the client on a minimal placeholder map and joins through the local
        // port opened by `DedicatedConnection`. The game id must lie in [100000000, 2000000000)
        // and the token must be 64 lowercase hex characters.
        if (multiplayer is not null)
        {
            if (place.Era != PlayEra || multiplayer.GameId is < 100000000 or >= 2000000000 ||
                !Regex.IsMatch(multiplayer.Token ?? "", @"\A[0-9a-f]{64}\z") ||
                !File.Exists(Path.Combine(directory, "content", "reblocks-dedicated-join.lua")))
            {
                throw new InvalidOperationException("Multiplayer requires an updated 2010 client. Reinstall the launcher from the website.");
            }
            DirectoryInfo guestTemporary = Directory.CreateTempSubdirectory("ReBlocks-guest-");
            sessionMap = Path.Combine(guestTemporary.FullName, "Connecting.rbxl");
            try
            {
                File.WriteAllText(sessionMap,
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<roblox version=\"4\"><External>null</External><External>nil</External></roblox>");
                // Every bundled archived hat is copied in, not only the player's own.
                InstallDedicatedAssets(directory);
                connection = new DedicatedConnection();
                await connection.ConnectAsync(site, multiplayer.Token);
                mapPath = sessionMap; map = Path.GetFileName(sessionMap);
            }
            catch
            {
                connection?.Dispose(); RemoveSessionMap(sessionMap); throw;
            }
        }
        else if (installed.Count > 0)
        {
            try
            {
                sessionMap = CreateClassicMap(mapPath, installed, sessionMap);
            }
            catch
            {
                RemoveSessionMap(sessionMap); throw;
            }
            mapPath = sessionMap;
        }
        start.ArgumentList.Add("-script");
        bool legacy = place.Era != "2008";
        // The pattern applies to Era alone, so verified requires both the player flag and one of
        // the three listed eras.
        bool verified = player.Verified &&
            place.Era is "2010" or "2011" or "2012";
        string verifiedLiteral = verified ? "true" : "false";
        string adminLiteral = player.OfficialAdmin ? "true" : "false";
        string legacyLiteral = legacy ? "true" : "false";
        // Keeps only body parts whose colour is a "#RRGGBB" string and turns each into a decimal
        // integer. Example: head "#FF8000" becomes head=16744448, while a missing part or "red" is
        // left out.
        string avatarColors = string.Join(",",
            new[] { "head", "torso", "leftArm", "rightArm", "leftLeg", "rightLeg" }
                .Where(part => colors?.TryGetValue(part, out string? value) == true &&
                    Regex.IsMatch(value, @"\A#[0-9a-fA-F]{6}\z"))
                .Select(part => $"{part}={Convert.ToInt32(colors![part][1..], 16)}"));
        if (connection is null)
        {
            // The bootstrap waits two seconds inside the client before loading the solo script
            // from the client's content folder and calling `reblocksStart` with the validated
            // values.
            start.ArgumentList.Add(
                $"delay(2, function() " +
                    "dofile('rbxasset://reblocks-solo.lua'); " +
                    $"reblocksStart('{player.Username}', {verifiedLiteral}, {adminLiteral}, {{{hatArguments}}}, {legacyLiteral}, {{{avatarColors}}}) " +
                "end)");
        }
        else
        {
            start.ArgumentList.Add(
                $"delay(2, function() " +
                    "dofile('rbxasset://reblocks-dedicated-join.lua'); " +
                    $"reblocksJoin({connection.LocalPort}, {multiplayer!.GameId}, '{player.Username}') " +
                "end)");
        }
        start.ArgumentList.Add(mapPath);
        Process? client = null;
        SafeFileHandle? playerJob = null;
        try
        {
            SetStage(70, $"Starting the {place.Era} client…");
            client = Process.Start(start) ?? throw new InvalidOperationException("Windows could not start the client.");
            // The client is tracked through `PlayerProcessJob` right after starting, so the handle
            // can be passed to the game window or released on failure.
            playerJob = PlayerProcessJob.Track(client);
            Stopwatch clock = Stopwatch.StartNew();
            IntPtr masked = IntPtr.Zero;
            // Polls every 100 ms for up to 35 seconds. A client that exits ends the wait at once
            // with an error.
            while (clock.Elapsed < TimeSpan.FromSeconds(35))
            {
                await Task.Delay(100);
                client.Refresh();
                if (client.HasExited)
                    throw new InvalidOperationException($"The {place.Era} client closed before loading the map.");
                IntPtr nativeWindow = client.MainWindowHandle;
                // Each new main window handle gets its native frame masked once; `masked` stops
                // the same handle being masked again on every poll.
                if (nativeWindow != IntPtr.Zero && nativeWindow != masked)
                {
                    PlayerWindow.MaskNativeFrame(nativeWindow);
                    masked = nativeWindow;
                }
                // The title containing the map's file name is taken as the sign that the map has
                // loaded, and only then is a viewport looked up.
                if (client.MainWindowTitle.Contains(map, StringComparison.OrdinalIgnoreCase))
                {
                    IntPtr viewport = PlayerWindow.FindViewport(nativeWindow);
                    if (viewport != IntPtr.Zero)
                    {
                        PlayerWindow game = new(client, playerJob, nativeWindow, viewport,
                            $"ReBlocks Player · {place.Name} ({place.Era})", Icon, player.Username,
                            verified, connection is null && player.OfficialAdmin ? new Uri(site, "admin") : null,
                            connection, player.IsStaff, legacy, place.Era is "2011" or "2012");
                        try
                        {
                            SetStage(90, "Opening the game window…");
                            game.Show();
                            await game.AttachAsync();
                            // Registered only after a successful attach; from then on the game
                            // window owns the temporary map and the connection, and frees them
                            // when it closes.
                            game.FormClosed += (_, _) =>
                            {
                                RemoveSessionMap(sessionMap);
                                connection?.Dispose();
                            };
                            // Swapping the main form before Close keeps the application running
                            // after this launcher window shuts.
                            context.MainForm = game;
                            SetStage(100, "Ready.");
                            Close();
                            return;
                        }
                        catch { game.Dispose(); throw; }
                    }
                }
            }
            throw new InvalidOperationException($"The {place.Era} client did not open its game viewport within 35 seconds.");
        }
        catch
        {
            connection?.Dispose();
            if (client is not null)
            {
                // The client is killed here only when no job handle was obtained; otherwise the
                // job handle is disposed below.
                if (playerJob is null && !client.HasExited) client.Kill();
                client.Dispose();
            }
            playerJob?.Dispose();
            RemoveSessionMap(sessionMap);
            throw;
        }
    }

    /// <summary>
    /// Only the first three entries are considered, with duplicates by key removed; null entries,
    /// unknown mounts and keys matching neither pattern are skipped. Returns one entry per
    /// installed mesh and texture pair.
    /// </summary>
    private async Task<List<LegacyHat>> InstallHatsAsync(
        string client, Uri site, LegacyHat[] hats)
    {
        string target = Path.Combine(client, "content", "reblocks-hats-v2");
        List<LegacyHat> installed = new();
        foreach (LegacyHat hat in hats.Take(3).DistinctBy(hat => hat?.Key))
        {
            if (hat?.Key is null || hat.Mount is not ("head" or "torso")) continue;
            // A catalog hat with 1 to 8 parts is fetched part by part. Example: Parts 2 yields
            // entries `key-1` and `key-2`, each downloaded as .mesh and .png in parallel.
            if (hat.Parts is >= 1 and <= 8 &&
                Regex.IsMatch(hat.Key, @"\Acatalog-[1-9][0-9]{0,8}-[a-f0-9]{16}\z"))
            {
                Directory.CreateDirectory(target);
                for (int part = 1; part <= hat.Parts; part++)
                {
                    string name = $"{hat.Key}-{part}";
                    await Task.WhenAll(
                        DownloadHatAssetAsync(site, target, hat.Key, name, part, "mesh"),
                        DownloadHatAssetAsync(site, target, hat.Key, name, part, "png"));
                    installed.Add(new LegacyHat(name, hat.Mount, 0));
                }
            }
            else if (Regex.IsMatch(hat.Key, @"\Aarchive-[0-9]{1,9}(?:-gold)?\z"))
            {
                string source = Path.Combine(
                    root, "hats", hat.Key + ".mesh");
                string texture = Path.Combine(
                    root, "hats", hat.Key + ".png");
                if (!File.Exists(source) || !File.Exists(texture))
                    throw new InvalidDataException("An equipped archived hat file is missing. Re-extract the Windows launcher.");
                Directory.CreateDirectory(target);
                InstallAsset(source, target);
                InstallAsset(texture, target);
                installed.Add(hat);
            }
        }
        return installed;
    }

    /// <summary>
    /// Files already in the folder are reused without downloading. A new file is written under a
    /// unique temporary name and then moved into place, so the client never finds a half-written
    /// file.
    /// </summary>
    private static async Task DownloadHatAssetAsync(Uri site, string directory, string key,
        string name, int part, string extension)
    {
        string destination = Path.Combine(directory, name + "." + extension);
        if (File.Exists(destination)) return;
        byte[] retrieved = await Http.GetByteArrayAsync(
            new Uri(site, $"api/launcher/hat/{key}/{part}.{extension}"));
        // An empty body counts as a failed download instead of being installed.
        if (retrieved.Length == 0)
            throw new InvalidDataException("The game could not download an equipped hat.");
        string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, retrieved);
            try { File.Move(temporary, destination); }
            catch (IOException) when (File.Exists(destination)) { }
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Copies every bundled file matching the archived-hat mesh or texture name pattern; other
    /// files in the hats folder are ignored.
    /// </summary>
    private void InstallDedicatedAssets(string client)
    {
        string directory = Path.Combine(client, "content", "reblocks-hats-v2");
        Directory.CreateDirectory(directory);
        foreach (string file in Directory.EnumerateFiles(Path.Combine(root, "hats")))
        {
            if (!Regex.IsMatch(Path.GetFileName(file), @"\Aarchive-[0-9]{1,9}(?:-gold)?\.(?:mesh|png)\z")) continue;
            InstallAsset(file, directory);
        }
    }

    /// <summary>
    /// Loads the map, finds the top-level Lighting item or adds one, and appends a model holding
    /// one mesh item per hat that points at the installed mesh and texture. It writes to
    /// `sessionMap` when given, otherwise to a new temporary folder under the original file name,
    /// and returns that path.
    /// </summary>
    private static string CreateClassicMap(string original, List<LegacyHat> hats, string? sessionMap = null)
    {
        XDocument document = XDocument.Load(original);
        XElement root = document.Root ?? throw new InvalidDataException("The classic map is empty.");
        XElement? lighting = root.Elements("Item").FirstOrDefault(item =>
            (string?)item.Attribute("class") == "Lighting");
        if (lighting is null)
        {
            lighting = new XElement("Item", new XAttribute("class", "Lighting"), new XAttribute("referent", "ReBlocksLighting"));
            root.Add(lighting);
        }
        XElement container = new("Item",
            new XAttribute("class", "Model"), new XAttribute("referent", "ReBlocksHatMeshes"),
            new XElement("Properties", new XElement("string", new XAttribute("name", "Name"), "ReBlocksHatMeshes")));
        foreach (LegacyHat hat in hats)
        {
            string address = "rbxasset://reblocks-hats-v2/" + hat.Key;
            container.Add(new XElement("Item",
                new XAttribute("class", "SpecialMesh"), new XAttribute("referent", hat.Key),
                new XElement("Properties",
                    new XElement("string", new XAttribute("name", "Name"), hat.Key),
                    new XElement("token", new XAttribute("name", "MeshType"), 5),
                    new XElement("Content", new XAttribute("name", "MeshId"), new XElement("url", address + ".mesh")),
                    new XElement("Content", new XAttribute("name", "TextureId"), new XElement("url", address + ".png")))));
        }
        lighting.Add(container);
        string map = sessionMap ?? Path.Combine(
            Directory.CreateTempSubdirectory("ReBlocks-place-").FullName, Path.GetFileName(original));
        try
        {
            // The XML declaration is prepended because XDocument.ToString leaves it out.
            File.WriteAllText(map, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + document.ToString());
        }
        catch
        {
            // A failed write removes the partial file and, when its folder is empty, the folder
            // too.
            RemoveSessionMap(map);
            throw;
        }
        return map;
    }

    /// <summary>
    /// Deletes the map file and then its folder. Folder deletion is not recursive, so a folder that
    /// still holds other files stays. IO and access errors are ignored, so cleanup never hides the
    /// original failure.
    /// </summary>
    private static void RemoveSessionMap(string? map)
    {
        if (map is null) return;
        try
        {
            File.Delete(map);
            Directory.Delete(Path.GetDirectoryName(map)!);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies to a unique temporary name, then moves it into place. An existing destination is left
    /// as it is, so repeated launches reuse installed assets.
    /// </summary>
    private static void InstallAsset(string source, string targetFolder)
    {
        string destination = Path.Combine(targetFolder, Path.GetFileName(source));
        if (File.Exists(destination)) return;
        string temporary = Path.Combine(targetFolder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.Copy(source, temporary);
            try { File.Move(temporary, destination); }
            catch (IOException) when (File.Exists(destination)) { /* Equivalent file won the race. */ }
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
