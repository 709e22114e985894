/*
 * Runs the updater executable under mono against a throwaway shell script standing in as the
 * installer. Installer creates the script, makes it executable and returns its SHA-256 as
 * uppercase hex. With a matching checksum the updater should exit 0 and the script should leave
 * its marker file; with a checksum other than the script's, the updater should show a modal error
 * box, exit 1 and never run the script.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

namespace LanleRel.Tests;

public class UpdaterTests
{
    private static readonly string UpdaterExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "2Duct.Updater.exe");

    // The "installer" is a shell script that leaves a marker file when it runs.
    private static (string Installer, string Marker, string Sha256) Installer()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lanlerel-upd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string installer = Path.Combine(dir, "setup.sh"), marker = Path.Combine(dir, "installed");
        File.WriteAllText(installer, "#!/bin/sh\necho ran > '" + marker + "'\n");
        // The chmod is awaited so the script is executable before any test hands it to the
        // updater.
        Process.Start("chmod", "+x \"" + installer + "\"")!.WaitForExit();
        using SHA256 sha256 = SHA256.Create();
        // BitConverter gives pairs like "AB-CD"; dropping the dashes leaves 64 hex digits.
        return (installer, marker, BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(installer))).Replace("-", ""));
    }

    /// <summary>
    /// Shell execution must be off, or .NET cannot redirect standard error.
    /// </summary>
    private static Process Run(string fileName, string arguments) =>
        Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardError = true })!;

    [Fact]
    public void GoodChecksumStartsTheInstallerAndExitsZero()
    {
        var (installer, marker, sha256) = Installer();
        using Process updater = Run("mono", $"\"{UpdaterExe}\" --installer \"{installer}\" --sha256 {sha256.ToLowerInvariant()}");

        Assert.True(updater.WaitForExit(10000));
        Assert.Equal(0, updater.ExitCode);
        // The marker can appear after the updater has exited, so the test polls for it for up to
        // five seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 5000), "the installer did not run");
        Directory.Delete(Path.GetDirectoryName(installer)!, true);
    }

    [Fact]
    public void BadChecksumShowsTheErrorBoxAndExitsOneWithoutStartingTheInstaller()
    {
        var (installer, marker, _) = Installer();
        using Process updater = Run("mono", $"\"{UpdaterExe}\" --installer \"{installer}\" --sha256 {new string('0', 64)}");

        // The error box is modal: xdotool waits for it by its title and presses Enter (its OK button).
        using (Process closer = Run("xdotool", "search --sync --name \"welriNex Update\" key --window %1 Return"))
            if (!closer.WaitForExit(5000)) closer.Kill();
        bool exited = updater.WaitForExit(5000);
        // A hung updater is killed so it does not outlive the test; the assertion below still
        // reports the failure.
        if (!exited) updater.Kill();

        Assert.True(exited, "the updater still waits on its error box");
        Assert.Equal(1, updater.ExitCode);
        Assert.False(File.Exists(marker));
        Directory.Delete(Path.GetDirectoryName(installer)!, true);
    }
}
