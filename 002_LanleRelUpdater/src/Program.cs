/*
 * Runs a one-shot update step in a fixed order: parse the installer path and checksum arguments,
 * wait until no "acad" process remains, check the file's SHA-256, then launch it. A named mutex
 * keeps a second copy from running at the same time. Any exception along the way is shown in a
 * message box and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace LanleRel.Updater;

/// <summary>
/// Waits for AutoCAD to exit, verifies the downloaded installer and starts it.
/// </summary>
internal static class Program
{
    private static readonly TimeSpan AutoCADCloseTimeout = TimeSpan.FromMinutes(30);

    [STAThread]
    private static int Main(string[] args)
    {
        using Mutex mutex = new(true, @"Local\welriNexUpdater", out bool createdNew);
        // Another instance already holds the mutex, so this one exits quietly with success.
        if (!createdNew) return 0;

        try
        {
            string installerPath = ArgumentValue(args, "--installer");
            string expectedSha256 = ArgumentValue(args, "--sha256");

            WaitForAutoCADToClose();
            VerifyInstaller(installerPath, expectedSha256);

            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });

            return 0;
        }
        catch (Exception ex)
        {
            // Missing arguments, the timeout, a failed checksum and a failed launch all end here.
            MessageBox.Show("welriNex could not start the update.\n\n" + ex.Message,
                "welriNex Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string ArgumentValue(string[] args, string name)
    {
        // The loop stops before the last element, so a flag given last with no value counts as
        // missing. The first match wins, and names are compared case-insensitively.
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];

        throw new InvalidOperationException("Missing required argument: " + name);
    }

    private static void WaitForAutoCADToClose()
    {
        DateTime deadline = DateTime.UtcNow + AutoCADCloseTimeout;
        // Polls once a second for up to 30 minutes, disposing each round's Process objects before
        // sleeping.
        while (DateTime.UtcNow < deadline)
        {
            Process[] processes = Process.GetProcessesByName("acad");
            try
            {
                if (processes.Length == 0) return;
            }
            finally
            {
                foreach (Process process in processes) process.Dispose();
            }
            Thread.Sleep(1000);
        }

        throw new TimeoutException("AutoCAD did not close within 30 minutes.");
    }

    private static void VerifyInstaller(string installerPath, string expectedSha256)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("The downloaded installer was not found.", installerPath);
        // A 32-byte digest is 64 hex characters; any other length is rejected before hashing.
        if (expectedSha256.Length != 64)
            throw new InvalidDataException("The update checksum is invalid.");

        using FileStream stream = File.OpenRead(installerPath);
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(stream);
        // BitConverter gives "AB-CD-…" (95 characters for 32 bytes); removing the dashes leaves 64
        // uppercase hex characters, so lowercase input still matches below.
        string actual = BitConverter.ToString(hash).Replace("-", string.Empty);

        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded installer failed SHA-256 verification.");
    }
}
