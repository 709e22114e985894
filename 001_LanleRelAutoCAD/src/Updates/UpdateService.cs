/*
 * Checks for a newer release, downloads its installer and hands it to a separate helper process
 * that runs after AutoCAD closes. CheckForUpdatesAsync blocks overlapping runs with an interlocked
 * flag and stops when a helper is already running or the license is not eligible. It then loads
 * and validates the feed, compares its version with this assembly's, and asks the user before
 * downloading. The installer is downloaded to a temporary file and hash-checked before it is
 * renamed; the helper is then copied beside it and started with the installer path and expected
 * hash. Failures after the flag is taken end in an error message box.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using LanleRel.AutoCAD.Licensing;
using LanleRel.Licensing;
using System.Windows.Forms;

namespace LanleRel.AutoCAD.Updates;

internal static class UpdateService
{
    private const string ProductionFeedUrl = "https://downloads.example/updates/stable.xml";
    /// <summary>
    /// When this environment variable is set, the feed is read from that file instead of the
    /// network; a missing file is an error, not a fallback.
    /// </summary>
    private const string DevelopmentFeedVariable = "LANLEREL_UPDATE_FEED";
    /// <summary>
    /// Exactly 64 hex digits, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// One shared client serves both the feed request and the installer download, with a 30-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// 0 when idle, 1 while a check runs; it is only read and written through Interlocked.
    /// </summary>
    private static int isChecking;

    public static async Task CheckForUpdatesAsync()
    {
        // The flag is set to 1 only if it was 0; a second caller returns before the try, so only
        // the first run's finally resets it.
        if (Interlocked.CompareExchange(ref isChecking, 1, 0) != 0)
        {
            MessageBox.Show(
                "2Duct is already checking for an update.",
                "2Duct Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            if (IsUpdaterRunning())
            {
                MessageBox.Show(
                    "A 2Duct update is already waiting for AutoCAD to close.",
                    "2Duct Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The license is validated before the feed is requested.
            var validation = await LicenseRuntime.Manager.ValidateAsync();
            var (eligible, eligibilityMessage) = UpdateEligibility.Check(validation, DateTimeOffset.UtcNow);
            if (!eligible)
            {
                MessageBox.Show(
                    eligibilityMessage,
                    "2Duct Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var update = await LoadUpdateAsync();
            var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            if (update.Version <= current)
            {
                MessageBox.Show(
                    $"2Duct {DisplayVersion(current)} is up to date.",
                    "2Duct Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                    $"2Duct {update.Version} is available.\n\nDownload the update now?",
                    "2Duct Update",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information)
                != DialogResult.Yes)
            {
                return;
            }

            // The helper starts only after the download and hash check succeed; any throw before
            // this jumps to the catch and nothing is started.
            var installerPath = await DownloadInstallerAsync(update);
            StartUpdateHelper(installerPath, update.Sha256);
            MessageBox.Show(
                "The update is ready. Save your drawings and close every AutoCAD window. The installer will start automatically after AutoCAD closes.",
                "2Duct Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                $"2Duct could not check for updates.\n\n{exception.Message}",
                "2Duct Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Reset in finally so a failed check does not block later ones.
            Interlocked.Exchange(ref isChecking, 0);
        }
    }

    private static async Task<UpdateInfo> LoadUpdateAsync()
    {
        var developmentFeedPath = Environment.GetEnvironmentVariable(DevelopmentFeedVariable);
        string feed;
        if (!string.IsNullOrWhiteSpace(developmentFeedPath))
        {
            if (!File.Exists(developmentFeedPath))
            {
                throw new FileNotFoundException("The development update feed was not found.", developmentFeedPath);
            }

            feed = File.ReadAllText(developmentFeedPath);
        }
        else
        {
            feed = await Client.GetStringAsync(ProductionFeedUrl);
        }

        return ParseUpdate(feed);
    }

    private static UpdateInfo ParseUpdate(string xml)
    {
        // DTDs are prohibited and no resolver is set, so the feed cannot pull in external entities
        // or files.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        using var stringReader = new StringReader(xml);
        using var reader = XmlReader.Create(stringReader, settings);
        var root = XDocument.Load(reader, LoadOptions.None).Element("Update")
            ?? throw new InvalidDataException("The update feed has no Update element.");

        // The product name must match exactly, case included.
        if (!string.Equals(RequiredValue(root, "Product"), "2Duct", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The update feed is for a different product.");
        }

        // Build < 0 rejects two-part versions such as "1.4", so at least major.minor.build is
        // required.
        if (!Version.TryParse(RequiredValue(root, "Version"), out var version) || version.Build < 0)
        {
            throw new InvalidDataException("The update version is invalid.");
        }

        // Only absolute HTTPS URLs are accepted.
        if (!Uri.TryCreate(RequiredValue(root, "InstallerUrl"), UriKind.Absolute, out var installerUrl)
            || installerUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("The installer URL must use HTTPS.");
        }

        var sha256 = RequiredValue(root, "Sha256");
        if (!Sha256Pattern.IsMatch(sha256))
        {
            throw new InvalidDataException("The update SHA-256 checksum is invalid.");
        }

        // The hash is stored upper-case, the same form Convert.ToHexString produces.
        return new UpdateInfo(version, installerUrl, sha256.ToUpperInvariant());
    }

    private static async Task<string> DownloadInstallerAsync(UpdateInfo update)
    {
        // Each version gets its own folder, e.g. 1.4.2 downloads to
        // 2Duct\Updates\1.4.2\2Duct-Setup-1.4.2.exe under local application data.
        var downloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "2Duct", "Updates", update.Version.ToString());
        Directory.CreateDirectory(downloadFolder);
        var installerPath = Path.Combine(downloadFolder, $"2Duct-Setup-{update.Version}.exe");
        var temporaryPath = installerPath + ".download";
        // A leftover partial download is removed because FileMode.CreateNew below fails when the
        // file exists.
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
        // memory.
        using (var response = await Client.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync();
            using var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await source.CopyToAsync(destination);
        }

        // The check runs on the temporary file, so a file with the final name appears only after
        // it matched; on mismatch the .download file remains until the next attempt deletes it.
        VerifySha256(temporaryPath, update.Sha256);
        // File.Move with two arguments does not overwrite, so an earlier installer of the same
        // version is deleted first.
        if (File.Exists(installerPath))
        {
            File.Delete(installerPath);
        }

        File.Move(temporaryPath, installerPath);
        return installerPath;
    }

    private static void StartUpdateHelper(string installerPath, string sha256)
    {
        // The helper must sit in the same folder as this plugin's assembly.
        var bundledHelperPath = Path.Combine(Path.GetDirectoryName(typeof(UpdateService).Assembly.Location) ?? string.Empty, "2Duct.Updater.exe");
        if (!File.Exists(bundledHelperPath))
        {
            throw new FileNotFoundException("2Duct.Updater.exe is missing from the installed package.", bundledHelperPath);
        }

        // The helper is copied into the download folder, overwriting any older copy, and runs from
        // there.
        var helperPath = Path.Combine(Path.GetDirectoryName(installerPath) ?? string.Empty, "2Duct.Updater.exe");
        File.Copy(bundledHelperPath, helperPath, true);
        // Disposing the Process object does not stop the helper. The path is quoted and the hash
        // needs no quotes because it holds only hex digits.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = helperPath,
            Arguments = $"--installer {Quote(installerPath)} --sha256 {sha256}",
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static void VerifySha256(string path, string expectedSha256)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        // ToHexString yields upper-case digits with no separators; the comparison below ignores
        // case anyway.
        var actual = Convert.ToHexString(sha256.ComputeHash(stream));
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The downloaded installer failed SHA-256 verification.");
        }
    }

    private static string RequiredValue(XElement root, string elementName)
    {
        // Values are trimmed, and a missing or blank element throws with the element's name.
        var value = root.Element(elementName)?.Value.Trim();
        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidDataException($"The update feed is missing {elementName}.")
            : value;
    }

    /// <summary>
    /// An undefined build (-1) shows as 0, e.g. version 1.4 displays as "1.4.0"; the revision is
    /// never shown.
    /// </summary>
    private static string DisplayVersion(Version version) =>
        $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

    private static bool IsUpdaterRunning()
    {
        // Processes are matched by name without the .exe extension, and every returned Process
        // object is disposed in the finally.
        var processes = Process.GetProcessesByName("2Duct.Updater");
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Escapes embedded quotes with a backslash and wraps the value in quotes for the helper's
    /// command line.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Both the feed request and the installer download send this user agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("2Duct-Updater/1.0");
        return client;
    }

    /// <summary>
    /// Holds the validated feed values; Sha256 is already upper-case.
    /// </summary>
    private sealed class UpdateInfo
    {
        public UpdateInfo(Version version, Uri installerUrl, string sha256)
        {
            Version = version;
            InstallerUrl = installerUrl;
            Sha256 = sha256;
        }

        public Version Version { get; }
        public Uri InstallerUrl { get; }
        public string Sha256 { get; }
    }
}
