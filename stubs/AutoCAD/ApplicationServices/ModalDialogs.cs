// Stand-in for the user at AutoCAD's modal dialogs and message boxes: while the host runs, each modal
// form is named on the command line and answered from the next input lines, as a user would answer it.
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Timer = System.Windows.Forms.Timer;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// A WinForms timer made on the host's thread ticks inside every modal loop there (ShowModalDialog,
/// MessageBox.Show); a tick takes the topmost modal form and one input line: empty = Enter (AcceptButton),
/// `*Cancel*` or end of input = Escape, `Name=value` sets a field, any other text clicks that button.
/// </summary>
internal static class ModalDialogs
{
    private static readonly HashSet<Form> Announced = new();
    private static Timer? timer;

    /// <summary>Starts answering; without a display no dialog can be shown, so there is nothing to do.</summary>
    internal static void Start()
    {
        try
        {
            timer = Started();
        }
        catch (System.Exception)
        {
            timer = null;
        }
    }

    internal static void Stop()
    {
        timer?.Dispose();
        timer = null;
        Announced.Clear();
    }

    private static Timer Started()
    {
        var started = new Timer { Interval = 100 };
        started.Tick += (_, _) => Answer();
        started.Start();
        return started;
    }

    private static void Answer()
    {
        // While a test's ModalDialogHandler is set, the test answers the dialogs itself.
        if (Application.ModalDialogHandler is not null)
            return;
        Form[] modal = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToArray();
        Announced.IntersectWith(modal);
        Form? form = modal.LastOrDefault();
        if (form is null || form.DialogResult != DialogResult.None)
            return;
        if (Announced.Add(form))
        {
            // A message box keeps its text in a private field under Mono; other forms are named by their title.
            string? text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            CommandLine.Write($"\nDialog: {form.Text}" + (string.IsNullOrEmpty(text) ? string.Empty : "\n" + text));
        }
        List<Control> controls = AllControls(form).ToList();
        var buttons = controls.OfType<Button>().Where(button => button.Visible).ToList();
        string accept = (form.AcceptButton as Control)?.Text.Replace("&", string.Empty) ?? string.Empty;
        form.Refresh();
        CommandLine.Write($"\nDialog [{string.Join("/", buttons.Select(button => button.Text.Replace("&", string.Empty)))}]" + (accept.Length > 0 ? $" <{accept}>: " : ": "));
        string? line = CommandLine.ReadLine()?.Trim();
        CommandLine.Write(line ?? "*Cancel*");
        // A timer does not tick inside its own Tick: another one answers the dialogs this answer opens.
        using Timer nested = Started();
        if (line is null || line.Equals("*Cancel*", StringComparison.OrdinalIgnoreCase))
        {
            form.CancelButton?.PerformClick();
            if (form.DialogResult == DialogResult.None)
                form.DialogResult = DialogResult.Cancel;
        }
        else if (line.Length == 0)
            form.AcceptButton?.PerformClick();
        else
        {
            int at = line.IndexOf('=');
            if (!(at > 0 ? Set(controls, line.Substring(0, at).Trim(), line.Substring(at + 1).Trim()) : Click(buttons, line)))
                CommandLine.Write($"\nThe dialog has no button or field \"{line}\".");
        }
    }

    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(AllControls(control)));

    private static bool Click(List<Button> buttons, string text)
    {
        Button? button = buttons.FirstOrDefault(candidate => candidate.Text.Replace("&", string.Empty).Trim().Equals(text, StringComparison.OrdinalIgnoreCase));
        button?.PerformClick();
        return button is not null;
    }

    /// <summary>Sets the field named so, or the one just after the label of that text.</summary>
    private static bool Set(List<Control> controls, string name, string value)
    {
        static bool Named(Control? control, string name) =>
            control is not null && control.Text.Replace("&", string.Empty).Trim().TrimEnd(':').Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
        Control? field = controls.Where((control, index) => control.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || (control is CheckBox or RadioButton) && Named(control, name)
                || index > 0 && controls[index - 1] is Label && Named(controls[index - 1], name))
            .FirstOrDefault(control => control is TextBox or ComboBox or ListBox or NumericUpDown or CheckBox or RadioButton);
        switch (field)
        {
            case TextBox box:
                box.Text = value;
                return true;
            case ComboBox combo when combo.FindStringExact(value) is int item && (item >= 0 || combo.DropDownStyle != ComboBoxStyle.DropDownList):
                if (item >= 0)
                    combo.SelectedIndex = item;
                else
                    combo.Text = value;
                return true;
            case ListBox list when list.FindStringExact(value) is int item && item >= 0:
                list.SelectedIndex = item;
                return true;
            case NumericUpDown number when decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount):
                number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, amount));
                return true;
            case CheckBox check when bool.TryParse(value, out bool on):
                check.Checked = on;
                return true;
            case RadioButton radio when bool.TryParse(value, out bool on):
                radio.Checked = on;
                return true;
            default:
                return false;
        }
    }
}
