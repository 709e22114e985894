// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime.Overrule: the registry of overrules per runtime class, their
// xdata application filter and the call chain.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime;

public abstract partial class Overrule : RXObject
{
    private static readonly List<(RXClass Class, Overrule Overrule)> Registry = [];
    private Func<RXObject, bool>? filter;

    public static bool Overruling { get; set; }

    public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
    {
        if (Registry.Any(r => r.Class == targetClass && r.Overrule == overrule)) return;
        if (addAtLast) Registry.Add((targetClass, overrule));
        else Registry.Insert(0, (targetClass, overrule));
    }

    public static void RemoveOverrule(RXClass targetClass, Overrule overrule) =>
        Registry.RemoveAll(r => r.Class == targetClass && r.Overrule == overrule);

    public void SetXDataFilter(string appName) =>
        filter = subject => subject is DBObject obj && obj.HasXDataFor(appName);

    /// <summary>AutoCAD consults it only under a custom filter, which the plug-in does not set.</summary>
    public virtual bool IsApplicable(RXObject overruledSubject) => true;

    private bool Applies(RXObject subject) => filter is null || filter(subject);

    /// <summary>Registered overrules that apply to the subject, in registration order, each once.</summary>
    private static List<Overrule> Chain(RXObject subject)
    {
        if (!Overruling) return [];
        Type type = subject.GetType();
        return Registry.Where(r => r.Class.Type.IsAssignableFrom(type) && r.Overrule.Applies(subject))
            .Select(r => r.Overrule).Distinct().ToList();
    }

    internal static T? First<T>(RXObject subject) where T : Overrule => Chain(subject).OfType<T>().FirstOrDefault();

    /// <summary>The overrule a base call passes to: the next applicable one after current, or null for the object itself.</summary>
    internal static T? Next<T>(RXObject subject, T current) where T : Overrule =>
        Chain(subject).OfType<T>().SkipWhile(o => o != current).Skip(1).FirstOrDefault();
}
