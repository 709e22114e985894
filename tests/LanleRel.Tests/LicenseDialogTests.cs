using System.Windows.Forms;
using LanleRel.AutoCAD.Licensing;
using Xunit;

namespace LanleRel.Tests;

[Collection("Host")]
public class LicenseDialogTests
{
    /// <summary>
    /// Runs 2DLICENSE; in its dialog (not the startup one) takes the steps and records the status text before the
    /// first and after each. Boxes the steps raise are answered Yes.
    /// </summary>
    private static List<string> License(params Action<Form>[] steps)
    {
        var status = new List<string>();
        HostSession.Dialogs = form =>
        {
            if (form is not LicenseForm || form.CancelButton is not Button { Text: "Close" })
                return DialogResult.Cancel;
            // Buttons click only on a shown form: the steps run once it is shown, then it closes.
            form.Shown += (_, _) =>
            {
                try
                {
                    status.Add(form.Controls[0].Text);
                    foreach (Action<Form> step in steps)
                    {
                        step(form);
                        status.Add(form.Controls[0].Text);
                    }
                }
                finally
                {
                    form.Close();
                }
            };
            return form.ShowDialog();
        };
        HostSession.MessageBoxes = _ => DialogResult.Yes;
        HostSession.Run("2DLICENSE");
        return status;
    }

    private static Action<Form> Click(string button) => form => form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

    private static Action<Form> Enter(string email, string key) => form =>
    {
        TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = email;
        boxes[1].Text = key;
    };

    [Fact]
    public void ActivationIsRefusedAndTheDialogShowsWhy()
    {
        List<string> status = License(Click("Activate License"), Enter("buyer@example.com", "ABCD-EFGH-IJKL-MNOP"), Click("Activate License"));

        // The dialog opens on the manager's current state (here the tests' licensed state), with PC id and masked key.
        Assert.Contains("PC ID: TEST", status[0]);
        Assert.Contains("License key: ****", status[0]);
        Assert.StartsWith("Enter the purchase email and license key.\r\n", status[1]);
        Assert.StartsWith("welriNex could not securely save or verify the license.\r\n", status[3]);
        Assert.Contains("License key: \r\n", status[3]);
        Assert.Empty(HostSession.Messages);
    }

    [Fact]
    public void DeactivationAndValidationAreRefusedAndTheDialogShowsWhy()
    {
        List<string> status = License(Click("Deactivate this PC"), Click("Refresh status"));

        Assert.Equal(new[] { "Deactivate this computer and release its license activation?" }, HostSession.Messages);
        Assert.StartsWith("This PC could not be deactivated. The local license was kept.\r\n", status[1]);
        Assert.StartsWith("welriNex could not securely read or verify the local license.\r\n", status[2]);
    }
}
