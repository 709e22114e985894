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
    UsePickSet = 2,
    Redraw = 4,
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed partial class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

    public CommandMethodAttribute(string globalName, CommandFlags flags)
    {
        GlobalName = globalName;
        Flags = flags;
    }

    public string GlobalName { get; }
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
