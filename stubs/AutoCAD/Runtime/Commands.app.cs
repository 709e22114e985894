// Stand-in for AutoCAD's command registration in Autodesk.AutoCAD.Runtime (CommandMethodAttribute,
// CommandFlags, CommandClassAttribute, ExtensionApplicationAttribute, IExtensionApplication): the host
// program reads these attributes to load the plug-in and to find its commands.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AutoCAD.Host")]

namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags
{
    Modal = 0,
    Transparent = 1,
    UsePickSet = 2,
    Redraw = 4,
    NoPerspective = 8,
    NoMultiple = 16,
    NoTileMode = 32,
    NoPaperSpace = 64,
    NoOem = 256,
    Undefined = 512,
    InProgress = 1024,
    Defun = 2048,
    NoNewStack = 65536,
    NoInternalLock = 131072,
    DocReadLock = 524288,
    DocExclusiveLock = 1048576,
    Session = 2097152,
    Interruptible = 4194304,
    NoHistory = 8388608,
    NoUndoMarker = 16777216,
    NoBlockEditor = 33554432,
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed partial class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
    public CommandMethodAttribute(string? groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
    public CommandMethodAttribute(string? groupName, string globalName, string? localizedNameId, CommandFlags flags)
    {
        GroupName = groupName;
        GlobalName = globalName;
        LocalizedNameId = localizedNameId;
        Flags = flags;
    }

    public string? GroupName { get; }
    public string GlobalName { get; }
    public string? LocalizedNameId { get; }
    public CommandFlags Flags { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed partial class CommandClassAttribute : Attribute
{
    public CommandClassAttribute(Type type) => Type = type;
    public Type Type { get; }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed partial class ExtensionApplicationAttribute : Attribute
{
    public ExtensionApplicationAttribute(Type? type) => Type = type;
    public Type? Type { get; }
}

public partial interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}
