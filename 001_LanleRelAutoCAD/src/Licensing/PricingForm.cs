/*
 * Shows a plans dialog with one row for each of the Monthly, Annual and Lifetime plan types and a
 * button for each configured variant of that plan. Each button keeps its VariantConfiguration in
 * Tag, and the shared OpenCheckout handler reads the checkout URI from there and opens it through
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanleRel.Licensing;

namespace LanleRel.AutoCAD.Licensing;

internal sealed class PricingForm : Form
{
    public PricingForm()
    {
        Text = "welriNex Plans";
        ClientSize = new Size(560, 290);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;

        AddPlanRow("Monthly", LicensePlanType.Monthly, 28);
        AddPlanRow("Annual", LicensePlanType.Annual, 92);
        AddPlanRow("Lifetime", LicensePlanType.Lifetime, 156);

        var note = new Label
        {
            Text = "Purchases are not open yet. Existing license keys can still be activated.",
            Location = new Point(24, 220),
            Size = new Size(400, 30),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var close = new Button
        {
            Text = "Close",
            Location = new Point(446, 220),
            Size = new Size(88, 34),
            DialogResult = DialogResult.Cancel,
            UseVisualStyleBackColor = true
        };
        Controls.Add(note);
        Controls.Add(close);
        CancelButton = close;
    }

    private void AddPlanRow(string label, LicensePlanType plan, int y)
    {
        Controls.Add(new Label
        {
            Text = label,
            Location = new Point(24, y + 5),
            Size = new Size(120, 28),
            Font = new Font(Font, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        });

        // Variants come from LicenseConfiguration, filtered to this plan and ordered by device
        // limit, so the buttons run left to right in ascending PC count.
        var variants = LicenseConfiguration.Variants
            .Where(variant => variant.PlanType == plan)
            .OrderBy(variant => variant.DeviceLimit)
            .ToArray();

        for (int i = 0; i < variants.Length; i++)
        {
            VariantConfiguration variant = variants[i];
            // Buttons step 160 pixels apart from x = 164, so the second variant sits at 324. A
            // variant without a checkout URI still gets a button, but a disabled one.
            var button = new Button
            {
                Text = $"{variant.DeviceLimit} PC",
                Location = new Point(164 + i * 160, y),
                Size = new Size(145, 38),
                Enabled = variant.CheckoutUri is not null,
                Tag = variant,
                UseVisualStyleBackColor = true
            };
            button.Click += OpenCheckout;
            Controls.Add(button);
        }
    }

    private static void OpenCheckout(object? sender, EventArgs e)
    {
        // Only a Button whose Tag is a variant with a non-null CheckoutUri gets past this check;
        // any other sender is ignored.
        if (sender is not Button { Tag: VariantConfiguration { CheckoutUri: { } uri } })
        {
            return;
        }
        try
        {
            // AbsoluteUri gives the full address string, and UseShellExecute hands it to the
            // shell's default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No owner window is passed here, because the static handler has no form reference.
            MessageBox.Show(
                "The secure checkout page could not be opened.",
                "welriNex License",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
