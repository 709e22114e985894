using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Host;
using LanleRel.AutoCAD;
using LanleRel.AutoCAD.Licensing;
using LanleRel.Licensing;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanleRel.Tests;

/// <summary>
/// Drives the plug-in through the host's command line, as a user types. Tests begin behind the licence
/// check: before each command the plug-in's licence manager is put into a state that allows use.
/// </summary>
internal static class HostSession
{
    /// <summary>Answers the dialogs a command shows; the startup licence dialog is cancelled.</summary>
    public static Func<Form, DialogResult>? Dialogs { get; set; }

    /// <summary>
    /// When set, answers the plain message boxes (MessageBox.Show) of the session, given each box's text;
    /// the texts shown are kept in <see cref="Messages"/>.
    /// </summary>
    public static Func<string, DialogResult>? MessageBoxes { get; set; }

    /// <summary>The texts of the message boxes the last session showed (when MessageBoxes was set).</summary>
    public static List<string> Messages { get; } = new();

    private static readonly DuctDefaultValues InitialDucts = DuctDefaults.Current;
    private static readonly FittingSettings InitialFittings = FittingDefaults.Current;

    public static string Run(Database database, params string[] lines)
    {
        // The plug-in's defaults live for the process; each session starts from those it loads with.
        DuctDefaults.Apply(InitialDucts);
        DuctDefaults.BranchType = DuctBranchType.Tee;
        FittingDefaults.Apply(InitialFittings);
        AcApplication.Idle += AllowUse;
        AcApplication.ModalDialogHandler = form => form.GetType().Name == "LicenseForm" && Dialogs is null ? DialogResult.Cancel : Dialogs?.Invoke(form) ?? DialogResult.Cancel;
        Messages.Clear();
        // A message box runs a modal loop on this thread; this timer ticks inside it and answers the box.
        using var boxes = new System.Windows.Forms.Timer { Interval = 50, Enabled = MessageBoxes is not null };
        boxes.Tick += (_, _) => AnswerMessageBoxes();
        try
        {
            // The empty first line lets the plug-in's own startup check run on the first idle.
            return HostRunner.Run(database, new[] { string.Empty }.Concat(lines).ToArray());
        }
        finally
        {
            AcApplication.Idle -= AllowUse;
            AcApplication.ModalDialogHandler = null;
            Dialogs = null;
            MessageBoxes = null;
        }
    }

    private static void AnswerMessageBoxes()
    {
        // Mono's message box is a form keeping its text in the field msgbox_text.
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm" && form.DialogResult == DialogResult.None).ToList())
        {
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
            Messages.Add(text);
            box.DialogResult = MessageBoxes!(text);
        }
    }

    public static string Run(params string[] lines) => Run(new Database(true, true), lines);

    private static void AllowUse(object? sender, EventArgs e) =>
        typeof(LicenseManager).GetField("current", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(LicenseRuntime.Manager,
            new LicenseSnapshot(LicenseState.Licensed, "Licensed for tests.", "TEST", LicensePlanType.Annual, 1, 1, null, null, null, "****", null));

    /// <summary>
    /// As on a Windows PC that is not activated: the manager reads a fingerprint and finds no licence (Missing),
    /// which UpdateEligibility lets check for updates. Here the fingerprint cannot be read, so the manager's one is
    /// swapped for the duration.
    /// </summary>
    public static T OnUnactivatedPc<T>(Func<T> run)
    {
        FieldInfo provider = typeof(LicenseManager).GetField("machineProvider", BindingFlags.NonPublic | BindingFlags.Instance)!;
        object original = provider.GetValue(LicenseRuntime.Manager);
        provider.SetValue(LicenseRuntime.Manager, new UnactivatedPc());
        try
        {
            return run();
        }
        finally
        {
            provider.SetValue(LicenseRuntime.Manager, original);
        }
    }

    private sealed class UnactivatedPc : IMachineFingerprintProvider
    {
        public MachineFingerprintInfo GetCurrent() => new("guid", "uuid", "board", "disk", "composite");
    }

    /// <summary>Every entity of model space, read in a transaction of its own.</summary>
    public static List<T> Entities<T>(Database database) where T : Entity
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
        var result = new List<T>();
        foreach (ObjectId id in modelSpace)
            if (transaction.GetObject(id, OpenMode.ForRead) is T entity)
                result.Add(entity);
        transaction.Commit();
        return result;
    }

    /// <summary>The duct metadata of model space's entities, in drawing order.</summary>
    public static List<Metadata.DuctMetadata> Ducts(Database database) =>
        Entities<Entity>(database).Select(entity => Metadata.TryRead(entity, out Metadata.DuctMetadata duct) ? duct : (Metadata.DuctMetadata?)null)
            .OfType<Metadata.DuctMetadata>().ToList();

    /// <summary>Every control below the parent, depth first.</summary>
    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));
}

/// <summary>The host keeps one application state, so the tests that drive it run one after another.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public sealed class HostCollection
{
}
