/*
 * Tests the update check command by writing a temporary XML feed, pointing the
 * LANLEREL_UPDATE_FEED environment variable at it, running the command in the host session and
 * collecting the message boxes it shows. Each test builds a feed with Feed, varying one field, and
 * passes it to CheckUpdate, which answers every box with a fixed reply and always clears the
 * variable and deletes the file afterwards.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace LanleRel.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which these need because the environment
/// variable and the HostSession settings are shared by the whole process.
/// </summary>
[Collection("Host")]
public class UpdateTests
{
    private const string CouldNotCheck = "2Duct could not check for updates.\n\n";

    /// <summary>
    /// When no checksum is given, 64 'a' characters stand in, so the default feed has a checksum of
    /// valid length.
    /// </summary>
    private static string Feed(string product = "2Duct", string version = "9.0.0", string sha256 = "") =>
        $"<Update><Product>{product}</Product><Version>{version}</Version><InstallerUrl>https://127.0.0.1/2Duct-Setup.exe</InstallerUrl>" +
        $"<Sha256>{(sha256.Length > 0 ? sha256 : new string('a', 64))}</Sha256></Update>";

    /// <summary>Runs 2DCHECKUPDATE with the development feed (none written when null); returns the message boxes, each answered No unless told.</summary>
    private static List<string> CheckUpdate(string? feed, DialogResult answer = DialogResult.No)
    {
        // A fresh GUID in each file name keeps separate runs from reading each other's feeds.
        string path = Path.Combine(Path.GetTempPath(), "lanlerel-feed-" + Guid.NewGuid().ToString("N") + ".xml");
        if (feed is not null)
            File.WriteAllText(path, feed);
        Environment.SetEnvironmentVariable("LANLEREL_UPDATE_FEED", path);
        try
        {
            HostSession.MessageBoxes = _ => answer;
            HostSession.Run("2DCHECKUPDATE");
            return HostSession.Messages.ToList();
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANLEREL_UPDATE_FEED", null);
            // File.Delete does not throw when the file is missing, so this also works when feed
            // was null and nothing was written.
            File.Delete(path);
        }
    }

    [Fact]
    public void DevelopmentFeedOffersANewerVersionAndReportsTheSameVersionUpToDate()
    {
        // Only these calls are wrapped in OnUnactivatedPc; the licence test shows the same check
        // stops before the feed without that wrapper.
        Assert.Equal(new[] { "2Duct 9.0.0 is available.\n\nDownload the update now?" }, HostSession.OnUnactivatedPc(() => CheckUpdate(Feed())));
        Assert.Equal(new[] { "2Duct 1.0.0 is up to date." }, HostSession.OnUnactivatedPc(() => CheckUpdate(Feed(version: "1.0.0"))));
    }

    [Fact]
    public void DownloadAnsweredYesEndsWithinTheSession()
    {
        // Nothing listens on the feed's installer address here, so the download fails at once.
        List<string> messages = HostSession.OnUnactivatedPc(() => CheckUpdate(Feed(), DialogResult.Yes));
        // The first message is the offer to download and the second is the failure that follows
        // the Yes answer.
        Assert.Equal(2, messages.Count);
        Assert.StartsWith(CouldNotCheck, messages[1]);
    }

    [Fact]
    public void FeedForAnotherProductWithABadChecksumOrMissingIsRefused()
    {
        Assert.Equal(new[] { CouldNotCheck + "The update feed is for a different product." },
            HostSession.OnUnactivatedPc(() => CheckUpdate(Feed(product: "Other"))));
        Assert.Equal(new[] { CouldNotCheck + "The update SHA-256 checksum is invalid." },
            HostSession.OnUnactivatedPc(() => CheckUpdate(Feed(sha256: "12345"))));
        Assert.Equal(new[] { CouldNotCheck + "The development update feed was not found." },
            HostSession.OnUnactivatedPc(() => CheckUpdate(null)));
    }

    [Fact]
    public void LicenceThatCannotBeVerifiedStopsTheCheckBeforeTheFeed()
    {
        Assert.Equal(new[] { "Connect to the internet and verify an active welriNex license before downloading updates." },
            CheckUpdate(Feed()));
    }

    [Fact]
    public void RunningUpdaterIsReported()
    {
        // A process under the updater's name, as the queued 2Duct.Updater.exe shows in the process list.
        string dir = Path.Combine(Path.GetTempPath(), "lanlerel-upd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Copying sleep under the updater's file name gives a live process with that name; the
        // argument keeps it alive for 30 seconds.
        File.Copy("/bin/sleep", Path.Combine(dir, "2Duct.Updater"));
        using Process updater = Process.Start(Path.Combine(dir, "2Duct.Updater"), "30")!;
        try
        {
            // This call has no OnUnactivatedPc wrapper, yet the updater message appears, so the
            // waiting-updater check runs before the licence check.
            Assert.Equal(new[] { "A 2Duct update is already waiting for AutoCAD to close." }, CheckUpdate(Feed()));
        }
        finally
        {
            updater.Kill();
            updater.WaitForExit(5000);
            Directory.Delete(dir, true);
        }
    }
}
