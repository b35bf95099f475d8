/*
 * A WPF launcher window that reads a JSON manifest, compares its version with the one stored in a
 * local text file and, when the remote one is newer, downloads a zip, checks its SHA-256 when one
 * is given, and unpacks it into the game folder. The check runs when the window loads and again
 * from the Check button, with both buttons disabled until the finally block re-enables them. Play
 * starts the executable named by the manifest from the game folder and closes the launcher. The
 * update pass and Play share the remote version, executable name and ready flag held in fields.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Emberfall.Launcher;

public partial class MainWindow : Window
{
    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Emberfall");
    private static readonly string GameDir = Path.Combine(InstallRoot, "game");
    private static readonly string VersionFile = Path.Combine(InstallRoot, "version.txt");

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    private string _manifestUrl;
    private string _remoteVersion = "";
    private string _executable = "Emberfall.exe";
    private bool _ready;

    public MainWindow()
    {
        InitializeComponent();
        // The environment variable wins over the application property, and the local address is
        // used only when neither is set.
        _manifestUrl = Environment.GetEnvironmentVariable("EMBERFALL_MANIFEST_URL")
            ?? Application.Current.Properties["ManifestUrl"] as string
            ?? "http://127.0.0.1:8090/manifest.json";

        Loaded += async (_, _) => await CheckAndUpdateAsync();
    }

    private string LocalVersion()
    {
        // A missing or unreadable file counts as "0.0.0", so any parsable remote version such as
        // "1.2" is treated as newer and triggers a full install.
        try { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "0.0.0"; }
        catch { return "0.0.0"; }
    }

    private async Task CheckAndUpdateAsync()
    {
        SetStatus("Checking for updates...", 0);
        PlayButton.IsEnabled = false;
        CheckButton.IsEnabled = false;

        try
        {
            string json = await _http.GetStringAsync(_manifestUrl);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _remoteVersion = root.GetProperty("version").GetString() ?? "";
            string url = root.GetProperty("url").GetString() ?? "";
            string sha = root.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "";
            // The name is kept in the field, so Play and the failure branch use whatever the last
            // successful manifest read supplied.
            if (root.TryGetProperty("executable", out var e))
                _executable = e.GetString() ?? _executable;

            VersionText.Text = $"Installed: {LocalVersion()}  ·  Latest: {_remoteVersion}";

            if (IsNewer(_remoteVersion, LocalVersion()))
            {
                SetStatus($"Downloading Emberfall {_remoteVersion}...", 0);
                await DownloadAndInstallAsync(url, sha);
                // Written only after the install returns, so a failed download or checksum leaves
                // the old version and the next check retries.
                File.WriteAllText(VersionFile, _remoteVersion);
                SetStatus("Update complete. Ready to play.", 100);
            }
            else
            {
                SetStatus("Up to date.", 100);
            }
            _ready = true;
        }
        catch (Exception ex)
        {
            SetStatus("Update failed: " + ex.Message, 0);
            DetailText.Text = "You can still play if the game is installed.";
            // After a failure, ready depends only on whether the executable is already on disk.
            _ready = Directory.Exists(GameDir) && File.Exists(Path.Combine(GameDir, _executable));
        }
        finally
        {
            // The folder alone enables Play; if the executable is missing, PlayButton_Click
            // reports it instead of launching.
            PlayButton.IsEnabled = _ready || Directory.Exists(GameDir);
            CheckButton.IsEnabled = true;
        }
    }

    private async Task DownloadAndInstallAsync(string url, string expectedSha)
    {
        Directory.CreateDirectory(InstallRoot);
        string zipPath = Path.Combine(InstallRoot, "update.zip");
        if (File.Exists(zipPath)) File.Delete(zipPath);

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using (var src = await response.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    if (total > 0)
                    {
                        // Progress needs a positive Content-Length; for example 40,000,000 of
                        // 80,000,000 bytes gives 50. Without the header the bar stays at 0 until
                        // the download ends.
                        int pct = (int)(read * 100 / total.Value);
                        SetStatus($"Downloading Emberfall {_remoteVersion}... {pct}%", pct);
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(expectedSha))
        {
            SetStatus("Verifying...", 100);
            using var sha = System.Security.Cryptography.SHA256.Create();
            await using var fs = File.OpenRead(zipPath);
            var hash = Convert.ToHexString(await sha.ComputeHashAsync(fs)).ToLowerInvariant();
            // The comparison ignores case, so an uppercase hash in the manifest still matches.
            if (!string.Equals(hash, expectedSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Checksum mismatch.");
        }

        SetStatus("Installing...", 100);
        if (Directory.Exists(GameDir))
        {
            // A failed delete is ignored; extraction with overwriting then replaces any files
            // still present.
            try { Directory.Delete(GameDir, true); } catch { }
        }
        Directory.CreateDirectory(GameDir);
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, GameDir, overwriteFiles: true);
        try { File.Delete(zipPath); } catch { }
    }

    private bool IsNewer(string remote, string local)
    {
        if (Version.TryParse(remote, out var r) && Version.TryParse(local, out var l))
            return r > l;
        // When either string does not parse, any non-empty remote that differs counts as newer, so
        // "beta2" against "0.0.0" returns true.
        return !string.Equals(remote, local, StringComparison.Ordinal) && !string.IsNullOrEmpty(remote);
    }

    private void SetStatus(string text, int progress)
    {
        // Invoke runs the update on the window's dispatcher thread, so this can be called from
        // code running on any thread.
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = text;
            ProgressBar.Value = progress;
        });
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        string exe = Path.Combine(GameDir, _executable);
        if (!File.Exists(exe))
        {
            MessageBox.Show(this, "Game not installed yet.", "Emberfall", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                WorkingDirectory = GameDir,
                UseShellExecute = true,
            });
            // The launcher closes only after Process.Start returns without throwing.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to launch: " + ex.Message, "Emberfall", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reruns the same check, which again disables both buttons while it works.
    /// </summary>
    private async void CheckButton_Click(object sender, RoutedEventArgs e) => await CheckAndUpdateAsync();
}
