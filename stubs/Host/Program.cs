// Stand-in for the AutoCAD program: runs a command-line session from standard input with the plug-in
// loaded (its assembly from the first argument, else LanleRel.AutoCAD beside this program).
using System.Reflection;
using Autodesk.AutoCAD.Host;

HostRunner.Run(Console.In, Console.Out, plugin: args.Length > 0 ? Assembly.LoadFrom(args[0]) : null);
