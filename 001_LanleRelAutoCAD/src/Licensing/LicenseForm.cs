/*
 * Shows the license dialog: a status panel built from a LicenseSnapshot, plus fields and buttons
 * that call activation, validation and deactivation on the shared LicenseRuntime.Manager. Each
 * async action wraps its call in SetBusy(true) and SetBusy(false). Because SetBusy(false)
 * re-renders from Manager.Current, the form shows the manager's current state after each action.
 * Render fills the status text and sets which controls are enabled; once the window handle exists
 * it also calls LayoutControls, which re-flows every control around the measured status text and
 * resizes the dialog. In startup mode a successful activation closes the dialog with OK, and the
 * close button reads Exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanleRel.Licensing;

namespace LanleRel.AutoCAD.Licensing;

internal sealed class LicenseForm : Form
{
    private const string PricingPageUrl = "https://vendor.example/pricing.html";

    /// <summary>
    /// When true the dialog acts as a startup gate: the close button reads Exit and a successful
    /// activation closes the dialog with DialogResult.OK.
    /// </summary>
    private readonly bool startupRequired;
    private readonly Label statusLabel;
    private readonly Label purchasedLabel;
    private readonly Label emailLabel;
    private readonly Label keyLabel;
    private readonly TextBox emailBox;
    private readonly TextBox licenseKeyBox;
    private readonly Button activateButton;
    private readonly Button buyButton;
    private readonly Button refreshButton;
    private readonly Button deactivateButton;
    private readonly Button copyPcButton;
    private readonly Button closeButton;

    public LicenseForm(bool startupRequired)
    {
        this.startupRequired = startupRequired;
        Text = "welriNex License";
        ClientSize = new Size(650, 490);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // MessageBoxFont can be null, so the default control font is the fallback; controls
        // without their own font take this one from the form.
        Font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;

        // Positions and sizes set here are only a starting point; LayoutControls recomputes them
        // when the form is shown and on every later render.
        statusLabel = new Label
        {
            Location = new Point(24, 22),
            Size = new Size(602, 202),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(12),
            TextAlign = ContentAlignment.MiddleLeft
        };

        purchasedLabel = new Label
        {
            Text = "Already purchased? Enter your license key.",
            Location = new Point(24, 244),
            Size = new Size(602, 25),
            Font = new Font(Font, FontStyle.Bold)
        };

        emailLabel = Label("Purchase email", 24, 280, 130);
        emailBox = TextBox(164, 277, 462);
        keyLabel = Label("License key", 24, 320, 130);
        licenseKeyBox = TextBox(164, 317, 462);
        // Masks the typed key; ActivateAsync clears it after a successful activation.
        licenseKeyBox.UseSystemPasswordChar = true;

        activateButton = Button("Activate License", 24, 370, 135);
        activateButton.Click += async (_, _) => await ActivateAsync();

        buyButton = Button("Buy License", 167, 370, 110);
        buyButton.Click += (_, _) => OpenPricingPage();

        refreshButton = Button("Refresh status", 285, 370, 115);
        refreshButton.Click += async (_, _) => await RefreshRemoteAsync();

        deactivateButton = Button("Deactivate this PC", 408, 370, 146);
        deactivateButton.Click += async (_, _) => await DeactivateAsync();

        copyPcButton = Button("Copy PC ID", 24, 434, 110);
        copyPcButton.Click += (_, _) => CopyPcId();

        closeButton = Button(startupRequired ? "Exit" : "Close", 516, 434, 110);
        // With DialogResult.Cancel set, a click closes the modal dialog with Cancel without any
        // handler, and CancelButton below makes Esc do the same.
        closeButton.DialogResult = DialogResult.Cancel;

        Controls.AddRange([
            statusLabel,
            purchasedLabel,
            emailLabel,
            emailBox,
            keyLabel,
            licenseKeyBox,
            activateButton,
            buyButton,
            refreshButton,
            deactivateButton,
            copyPcButton,
            closeButton
        ]);

        CancelButton = closeButton;
        // The handle does not exist yet, so this Render only sets text and enabled states; the
        // first layout waits for OnShown.
        Render(LicenseRuntime.Manager.Current);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Runs once the window is shown and its handle exists, which is the first point at which
        // Render's layout step is not skipped.
        LayoutControls();
    }

    private void LayoutControls()
    {
        // Everything stretches to a 24-pixel right margin; with the initial 650-wide client area,
        // right is 626.
        int right = ClientSize.Width - 24;
        statusLabel.Width = right - statusLabel.Left;
        purchasedLabel.Width = right - purchasedLabel.Left;
        // Measures the wrapped status text at the label's inner width, minus the horizontal
        // padding and 2 pixels for the single border, so the label grows taller instead of
        // clipping.
        int textHeight = TextRenderer.MeasureText(
            statusLabel.Text,
            statusLabel.Font,
            new Size(statusLabel.Width - statusLabel.Padding.Horizontal - 2, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        // The height never drops below the initial 202. Example: text measuring 300 high gives 300
        // + 24 (padding of 12 top and bottom) + 8 = 332.
        statusLabel.Height = Math.Max(202, textHeight + statusLabel.Padding.Vertical + 8);

        purchasedLabel.Top = statusLabel.Bottom + 18;
        purchasedLabel.Height = Math.Max(25, TextRenderer.MeasureText(
            purchasedLabel.Text,
            purchasedLabel.Font,
            new Size(purchasedLabel.Width, int.MaxValue),
            TextFormatFlags.WordBreak).Height + 4);

        // Each label is sized to its own text, and both text boxes then start 8 pixels past the
        // wider label so the two fields line up.
        emailLabel.Width = TextRenderer.MeasureText(emailLabel.Text, emailLabel.Font).Width + 8;
        keyLabel.Width = TextRenderer.MeasureText(keyLabel.Text, keyLabel.Font).Width + 8;
        emailLabel.Top = purchasedLabel.Bottom + 10;
        emailBox.Top = emailLabel.Top - 3;
        keyLabel.Top = Math.Max(emailLabel.Bottom, emailBox.Bottom) + 10;
        licenseKeyBox.Top = keyLabel.Top - 3;

        int fieldLeft = Math.Max(emailLabel.Right, keyLabel.Right) + 8;
        emailBox.SetBounds(fieldLeft, emailBox.Top, right - fieldLeft, emailBox.Height);
        licenseKeyBox.SetBounds(fieldLeft, licenseKeyBox.Top, right - fieldLeft, licenseKeyBox.Height);

        int left = 24;
        int rowTop = Math.Max(keyLabel.Bottom, licenseKeyBox.Bottom) + 24;
        int rowHeight = 0;
        // Flow layout: each button gets at least its text width plus 24 and its text height plus
        // 12. If a button would cross the right margin and is not first in its row, it starts a
        // new row 8 pixels below the tallest button so far. Example: with right at 626, a button
        // at left 560 that needs 110 wraps back to 24.
        foreach (Button button in new[] { activateButton, buyButton, refreshButton, deactivateButton })
        {
            Size preferred = TextRenderer.MeasureText(button.Text, button.Font);
            int width = Math.Max(button.Width, preferred.Width + 24);
            int height = Math.Max(button.Height, preferred.Height + 12);
            if (left > 24 && left + width > right)
            {
                left = 24;
                rowTop += rowHeight + 8;
                rowHeight = 0;
            }
            button.SetBounds(left, rowTop, width, height);
            left += width + 8;
            rowHeight = Math.Max(rowHeight, height);
        }

        // Copy PC ID and Close form a final row 28 pixels below the last action row, one at the
        // left margin and the other against the right margin.
        int secondRowTop = rowTop + rowHeight + 28;
        foreach (Button button in new[] { copyPcButton, closeButton })
        {
            Size preferred = TextRenderer.MeasureText(button.Text, button.Font);
            button.Size = new Size(
                Math.Max(button.Width, preferred.Width + 24),
                Math.Max(button.Height, preferred.Height + 12));
            button.Top = secondRowTop;
        }
        copyPcButton.Left = 24;
        closeButton.Left = right - closeButton.Width;
        // Only the height follows the content, leaving a 24-pixel bottom margin; the width stays
        // as set.
        ClientSize = new Size(ClientSize.Width, secondRowTop + Math.Max(copyPcButton.Height, closeButton.Height) + 24);
    }

    /// <summary>
    /// Sends the typed email and key to the manager. The key box is cleared only when the result
    /// allows use and its state is not NotConfigured. SetBusy(false) in finally then redraws from
    /// Manager.Current, even if the call throws or the dialog was just closed in startup mode.
    /// </summary>
    private async Task ActivateAsync()
    {
        SetBusy(true);
        try
        {
            LicenseSnapshot snapshot = await LicenseRuntime.Manager.ActivateAsync(emailBox.Text, licenseKeyBox.Text);
            Render(snapshot);
            if (snapshot.AllowsUse && snapshot.State != LicenseState.NotConfigured)
            {
                licenseKeyBox.Clear();
                if (startupRequired)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Asks the manager to validate again and shows the returned snapshot; every input stays
    /// disabled while the request runs.
    /// </summary>
    private async Task RefreshRemoteAsync()
    {
        SetBusy(true);
        try
        {
            LicenseSnapshot snapshot = await LicenseRuntime.Manager.ValidateAsync();
            Render(snapshot);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task DeactivateAsync()
    {
        // Releasing the activation needs an explicit Yes; any other answer returns before the busy
        // state is entered, leaving everything unchanged.
        if (MessageBox.Show(
                this,
                "Deactivate this computer and release its license activation?",
                "welriNex License",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        SetBusy(true);
        try
        {
            LicenseSnapshot snapshot = await LicenseRuntime.Manager.DeactivateAsync();
            Render(snapshot);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OpenPricingPage()
    {
        try
        {
            // UseShellExecute makes the shell open the address in the default handler instead of
            // starting it as a program; any exception falls back to a message giving the address.
            Process.Start(new ProcessStartInfo(PricingPageUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(
                this,
                "The pricing page could not be opened. Visit https://vendor.example/pricing.html in your browser.",
                "welriNex License",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void CopyPcId()
    {
        // An empty or whitespace ID does nothing; Render also disables the button in that case.
        string pcId = LicenseRuntime.Manager.Current.PcDisplayId;
        if (!string.IsNullOrWhiteSpace(pcId))
        {
            try
            {
                // SetText throws ExternalException when the clipboard cannot be opened, for
                // example while another process holds it, so the user gets a message instead.
                Clipboard.SetText(pcId);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                MessageBox.Show(this, "The PC ID could not be copied.", "welriNex License");
            }
        }
    }

    /// <summary>
    /// Enabling rules: with enforcement off, only Buy and Copy PC ID can be enabled. OfflineGrace
    /// and ValidationRequired lock the email, key and Activate controls. Refresh is off in the
    /// Disabled state, and Deactivate needs a masked key.
    /// </summary>
    private void Render(LicenseSnapshot snapshot)
    {
        statusLabel.Text = FormatStatus(snapshot);
        // Skipped when called from the constructor, before the handle exists; OnShown performs
        // that first layout.
        if (IsHandleCreated)
        {
            LayoutControls();
        }
        bool enforced = LicenseRuntime.Manager.IsEnforcementEnabled;
        bool finalGrace = snapshot.State is LicenseState.OfflineGrace or LicenseState.ValidationRequired;
        emailBox.Enabled = enforced && !finalGrace;
        licenseKeyBox.Enabled = enforced && !finalGrace;
        activateButton.Enabled = enforced && !finalGrace;
        refreshButton.Enabled = enforced && snapshot.State != LicenseState.Disabled;
        deactivateButton.Enabled = enforced && !string.IsNullOrWhiteSpace(snapshot.MaskedLicenseKey);
        buyButton.Enabled = true;
        copyPcButton.Enabled = !string.IsNullOrWhiteSpace(snapshot.PcDisplayId);
    }

    /// <summary>
    /// While busy every control, Close included, is disabled and the wait cursor shows, so no
    /// second request can start. Leaving busy does not restore the earlier states; Render
    /// recomputes them from Manager.Current.
    /// </summary>
    private void SetBusy(bool busy)
    {
        if (busy)
        {
            emailBox.Enabled = false;
            licenseKeyBox.Enabled = false;
            activateButton.Enabled = false;
            buyButton.Enabled = false;
            refreshButton.Enabled = false;
            deactivateButton.Enabled = false;
            copyPcButton.Enabled = false;
        }
        else
        {
            Render(LicenseRuntime.Manager.Current);
        }
        closeButton.Enabled = !busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Builds one status line per field, printing Not available where a value is missing. Example:
    /// DeviceUsage 2 with DeviceLimit 3 prints Devices: 2 / 3, while a limit of 0 prints Not
    /// available.
    /// </summary>
    private static string FormatStatus(LicenseSnapshot snapshot)
    {
        string plan = snapshot.PlanType?.ToString() ?? "Not available";
        string devices = snapshot.DeviceLimit > 0
            ? $"{snapshot.DeviceUsage} / {snapshot.DeviceLimit}"
            : "Not available";
        // Dates show in local time as year-month-day; a Lifetime plan without an expiry date shows
        // Never.
        string expiry = snapshot.ExpiresAtUtc is { } expiresAt
            ? expiresAt.LocalDateTime.ToString("yyyy-MM-dd")
            : snapshot.PlanType == LicensePlanType.Lifetime ? "Never" : "Not available";
        // The updates line exists only for Lifetime plans; for any other plan the null drops that
        // line from the output.
        string updates = snapshot.PlanType == LicensePlanType.Lifetime
            ? snapshot.UpdatesUntilUtc?.LocalDateTime.ToString("yyyy-MM-dd") ?? "Not available"
            : null;
        string lastChecked = snapshot.LastCheckedUtc?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "Never";
        string offline = snapshot.OfflineDeadlineUtc is { } deadline
            ? OfflineText(deadline)
            : "Not available";

        return $"{snapshot.Message}\r\n" +
            $"Plan: {plan}\r\n" +
            $"Devices: {devices}\r\n" +
            $"PC ID: {snapshot.PcDisplayId}\r\n" +
            $"License key: {snapshot.MaskedLicenseKey}\r\n" +
            $"Expires: {expiry}\r\n" +
            (updates is null ? string.Empty : "Updates included until: " + updates + "\r\n") +
            $"Last checked: {lastChecked}\r\n" +
            $"Offline access: {offline}";
    }

    /// <summary>
    /// Rounds the time left up to whole days, with a minimum of 1. Example: 2.1 days left shows 3
    /// days remaining and 0.2 days shows 1; a deadline at or before now shows Verification
    /// required.
    /// </summary>
    private static string OfflineText(DateTimeOffset deadlineUtc)
    {
        TimeSpan remaining = deadlineUtc.ToUniversalTime() - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero
            ? $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalDays))} days remaining"
            : "Verification required";
    }

    /// <summary>
    /// Builds a left-aligned label 28 pixels high with vertically centred text; LayoutControls
    /// later changes its width and top.
    /// </summary>
    private static Label Label(string text, int x, int y, int width) =>
        new()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 28),
            TextAlign = ContentAlignment.MiddleLeft
        };

    private static TextBox TextBox(int x, int y, int width) =>
        new() { Location = new Point(x, y), Size = new Size(width, 28) };

    /// <summary>
    /// Buttons start 34 pixels high, and LayoutControls only widens or heightens them to fit their
    /// text.
    /// </summary>
    private static Button Button(string text, int x, int y, int width) =>
        new()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 34),
            UseVisualStyleBackColor = true
        };
}
