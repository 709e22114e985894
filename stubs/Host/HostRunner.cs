// Stand-in for the AutoCAD program: opens one drawing, loads the plug-in (IExtensionApplication and its
// [CommandMethod] commands) and runs the command line from a reader, with a few built-in commands
// (MOVE, COPY, STRETCH, ROTATE, ERASE, GRIPEDIT, and the DBLCLICK mouse action).
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Host;

public sealed class HostRunner
{
    private readonly Document document;
    private readonly Dictionary<string, (string GlobalName, CommandFlags Flags, Action Run)> commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Type, object> commandObjects = new();

    private HostRunner(Document document) => this.document = document;

    /// <summary>Runs the lines as a session on a new drawing and returns what the command line shows.</summary>
    public static string Run(params string[] lines) => Run(new Database(true, true), lines);

    /// <summary>The same on a given drawing, which the caller can read afterwards.</summary>
    public static string Run(Database database, params string[] lines)
    {
        var output = new StringWriter();
        Run(new StringReader(string.Join("\n", lines) + "\n"), output, database);
        return output.ToString();
    }

    /// <summary>
    /// One session: opens the drawing (a new one unless given), loads the plug-in (LanleRel.AutoCAD
    /// unless given), reads commands until the input ends, then unloads the plug-in.
    /// </summary>
    public static void Run(TextReader input, TextWriter output, Database? database = null, Assembly? plugin = null)
    {
        CommandLine.In = input;
        CommandLine.Out = output;
        CommandLine.Pending.Clear();
        ModalDialogs.Start();
        SynchronizationContext? previous = SynchronizationContext.Current;
        var messageLoop = new MessageLoop();
        SynchronizationContext.SetSynchronizationContext(messageLoop);
        Document document = Application.DocumentManager.Open(database ?? new Database(true, true), "Drawing1.dwg");
        var runner = new HostRunner(document);
        try
        {
            IExtensionApplication? application = runner.Load(plugin ?? Assembly.Load("LanleRel.AutoCAD"));
            runner.CommandLoop(messageLoop);
            messageLoop.RunPendingWork();
            Report("Terminate", () => application?.Terminate());
        }
        finally
        {
            Application.DocumentManager.Close(document);
            SynchronizationContext.SetSynchronizationContext(previous);
            ModalDialogs.Stop();
            output.WriteLine();
            output.Flush();
        }
    }

    private IExtensionApplication? Load(Assembly plugin)
    {
        // These built-ins are registered without UsePickSet, so Execute clears any pick-first
        // selection before they run, whereas AutoCAD's own editing commands act on objects
        // selected beforehand.
        commands["MOVE"] = ("MOVE", CommandFlags.Modal, () => MoveOrCopy(copy: false));
        commands["COPY"] = ("COPY", CommandFlags.Modal, () => MoveOrCopy(copy: true));
        commands["STRETCH"] = ("STRETCH", CommandFlags.Modal, Stretch);
        commands["ERASE"] = ("ERASE", CommandFlags.Modal, Erase);
        commands["ROTATE"] = ("ROTATE", CommandFlags.Modal, Rotate);
        commands["GRIPEDIT"] = ("GRIP_STRETCH", CommandFlags.UsePickSet, GripEdit);
        Type[] types = LoadableTypes(plugin);
        var commandClasses = plugin.GetCustomAttributes<CommandClassAttribute>().Select(attribute => attribute.Type).ToList();
        foreach (Type type in commandClasses.Count > 0 ? commandClasses.ToArray() : types)
            AddCommands(type);

        Type? applicationType = plugin.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type
            ?? types.FirstOrDefault(type => typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract);
        if (applicationType is null)
            return null;
        var application = (IExtensionApplication)Activator.CreateInstance(applicationType, nonPublic: true);
        Report("Initialize", application.Initialize);
        return application;
    }

    private void AddCommands(Type type)
    {
        foreach (MethodInfo method in Guarded(() => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
        {
            foreach (CommandMethodAttribute attribute in Guarded(() => method.GetCustomAttributes<CommandMethodAttribute>().ToArray()))
                commands[attribute.GlobalName] = (attribute.GlobalName.ToUpperInvariant(), attribute.Flags, () => Invoke(method));
        }
    }

    /// <summary>Types and methods whose signatures need an assembly the host lacks (WPF under Mono) have no commands.</summary>
    private static T[] Guarded<T>(Func<T[]> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception exception) when (exception is TypeLoadException or FileNotFoundException)
        {
            return Array.Empty<T>();
        }
    }

    private void Invoke(MethodInfo method)
    {
        object? target = null;
        if (!method.IsStatic && !commandObjects.TryGetValue(method.DeclaringType, out target))
            commandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType, nonPublic: true);
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw exception.InnerException;
        }
    }

    private void CommandLoop(MessageLoop messageLoop)
    {
        Editor editor = document.Editor;
        while (true)
        {
            Application.RaiseIdle();
            messageLoop.RunPendingWork();
            CommandLine.Write("\nCommand: ");
            string? line = CommandLine.ReadLine()?.Trim();
            if (line is null)
                return;
            CommandLine.Write(line);
            // A space ends the command name as Enter does; the rest answers its prompts.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            CommandLine.PushFront(words.Skip(1));
            // A leading underscore, period or apostrophe is dropped and the rest is looked up the
            // same way, whereas AutoCAD gives each prefix its own meaning: global name, built-in
            // command, or transparent use.
            string name = words.FirstOrDefault()?.TrimStart('_', '.', '\'') ?? string.Empty;
            if (name.Length == 0)
                continue;
            if (name.Equals("*Cancel*", StringComparison.OrdinalIgnoreCase))
                editor.SetImpliedSelection(Array.Empty<ObjectId>());
            else if (Editor.TryParsePoint(name, out Point3d point))
                AddToPickFirst(editor.Pick(point));
            else if (name.Equals("DBLCLICK", StringComparison.OrdinalIgnoreCase))
                DoubleClick();
            else if (commands.TryGetValue(name, out var command))
                Execute(command.GlobalName, command.Flags, command.Run);
            else
                CommandLine.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
        }
    }

    private void Execute(string globalName, CommandFlags flags, Action run)
    {
        Editor editor = document.Editor;
        // Commands that do not use the pick-first set clear it; one the command leaves unchanged is
        // cleared at its end, as AutoCAD does.
        if ((flags & CommandFlags.UsePickSet) == 0 && editor.SelectImplied().Status == PromptStatus.OK)
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
        editor.ImpliedSelectionSet = false;
        CommandLine.Cancelled = false;
        bool failed = false;
        document.OnCommandWillStart(globalName);
        try
        {
            run();
        }
        catch (System.Exception exception)
        {
            // The exception is written to the command line and the session goes on, whereas
            // AutoCAD reports an exception that escapes a plug-in command in an
            // unhandled-exception dialog.
            failed = true;
            CommandLine.Write($"\n{globalName} failed: {exception.GetType().FullName}: {exception.Message}");
        }
        document.OnCommandStopped(globalName, CommandLine.Cancelled, failed);
        if (!editor.ImpliedSelectionSet && editor.SelectImplied().Status == PromptStatus.OK)
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
    }

    /// <summary>
    /// AutoCAD's window message loop runs between commands, so the work a command leaves running (an async
    /// void command awaiting on this thread) finishes while the user is at the prompt. Here its continuations
    /// run as window messages, and the host pumps them until that work has ended.
    /// </summary>
    private sealed class MessageLoop : SynchronizationContext
    {
        private readonly SynchronizationContext window = new System.Windows.Forms.WindowsFormsSynchronizationContext();
        private int running;

        public override void OperationStarted() => Interlocked.Increment(ref running);

        public override void OperationCompleted() => Interlocked.Decrement(ref running);

        public override void Post(SendOrPostCallback callback, object? state) => window.Post(callback, state);

        public override void Send(SendOrPostCallback callback, object? state) => window.Send(callback, state);

        public void RunPendingWork()
        {
            System.Windows.Forms.Application.DoEvents();
            while (Volatile.Read(ref running) > 0)
            {
                Thread.Sleep(10);
                System.Windows.Forms.Application.DoEvents();
            }
        }
    }

    private static void Report(string step, Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception exception)
        {
            CommandLine.Write($"\n{step} failed: {exception.GetType().FullName}: {exception.Message}");
        }
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(type => type is not null).ToArray();
        }
    }

    private void AddToPickFirst(ObjectId id)
    {
        PromptSelectionResult current = document.Editor.SelectImplied();
        ObjectId[] ids = current.Status == PromptStatus.OK ? current.Value!.GetObjectIds() : Array.Empty<ObjectId>();
        if (!id.IsNull && !ids.Contains(id))
            document.Editor.SetImpliedSelection(ids.Append(id).ToArray());
    }

    /// <summary>The mouse double-click at a point: the first click selects, then BeginDoubleClick is raised.</summary>
    private void DoubleClick()
    {
        PromptPointResult at = document.Editor.GetPoint(new PromptPointOptions("\nDouble-click point: "));
        if (at.Status != PromptStatus.OK)
            return;
        ObjectId id = document.Editor.Pick(at.Value);
        document.Editor.SetImpliedSelection(id.IsNull ? Array.Empty<ObjectId>() : new[] { id });
        Application.RaiseBeginDoubleClick(at.Value);
    }

    /// <summary>
    /// COPY here makes one copy of each selected entity and ends, whereas AutoCAD's COPY by default
    /// keeps asking for further second points and makes a copy for each one.
    /// </summary>
    private void MoveOrCopy(bool copy)
    {
        Editor editor = document.Editor;
        PromptSelectionResult selection = editor.GetSelection();
        if (selection.Status != PromptStatus.OK)
            return;
        if (PromptDisplacement(editor) is not Vector3d offset)
            return;
        Database database = document.Database;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        foreach (ObjectId id in selection.Value!.GetObjectIds())
        {
            var entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
            if (copy)
            {
                entity = (Entity)entity.Clone();
                space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }
            entity.TransformBy(Matrix3d.Displacement(offset));
        }
        transaction.Commit();
    }

    /// <summary>The base point and second point of MOVE, COPY and STRETCH, as the offset between them; null when cancelled.</summary>
    private static Vector3d? PromptDisplacement(Editor editor)
    {
        PromptPointResult from = editor.GetPoint(new PromptPointOptions("\nSpecify base point: "));
        if (from.Status != PromptStatus.OK)
            return null;
        PromptPointResult to = editor.GetPoint(new PromptPointOptions("\nSpecify second point: ") { BasePoint = from.Value, UseBasePoint = true });
        // Without a second point nothing moves, whereas AutoCAD's MOVE, COPY and STRETCH take
        // Enter here to use the first point as the displacement.
        return to.Status == PromptStatus.OK ? to.Value - from.Value : null;
    }

    /// <summary>
    /// STRETCH by crossing windows (two corners each, Enter ends): entities wholly inside a window move,
    /// those crossing it have their stretch points inside a window moved.
    /// </summary>
    private void Stretch()
    {
        Editor editor = document.Editor;
        CommandLine.Write("\nSelect objects to stretch by crossing-window or crossing-polygon...");
        var windows = new List<(Point3d Min, Point3d Max)>();
        var ids = new List<ObjectId>();
        PromptPointResult first;
        while ((first = editor.GetPoint(new PromptPointOptions("\nSelect objects: ") { AllowNone = true })).Status == PromptStatus.OK)
        {
            PromptPointResult opposite = editor.GetPoint(new PromptPointOptions("\nSpecify opposite corner: ") { BasePoint = first.Value, UseBasePoint = true });
            if (opposite.Status != PromptStatus.OK)
                return;
            windows.Add((new Point3d(Math.Min(first.Value.X, opposite.Value.X), Math.Min(first.Value.Y, opposite.Value.Y), 0),
                new Point3d(Math.Max(first.Value.X, opposite.Value.X), Math.Max(first.Value.Y, opposite.Value.Y), 0)));
            ObjectId[] found = editor.SelectCrossingWindow(first.Value, opposite.Value).Value?.GetObjectIds() ?? Array.Empty<ObjectId>();
            ids.AddRange(found.Except(ids));
            CommandLine.Write($"\n{found.Length} found, {ids.Count} total");
        }
        if (first.Status != PromptStatus.None || ids.Count == 0)
            return;
        if (PromptDisplacement(editor) is not Vector3d offset)
            return;
        bool Inside((Point3d Min, Point3d Max) window, Point3d p) => p.X >= window.Min.X && p.X <= window.Max.X && p.Y >= window.Min.Y && p.Y <= window.Max.Y;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in ids)
        {
            var entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
            Extents3d box = entity.GeometricExtents;
            if (windows.Any(window => Inside(window, box.MinPoint) && Inside(window, box.MaxPoint)))
            {
                entity.TransformBy(Matrix3d.Displacement(offset));
                continue;
            }
            var points = new Point3dCollection();
            entity.GetStretchPoints(points);
            var inside = new IntegerCollection(Enumerable.Range(0, points.Count).Where(i => windows.Any(window => Inside(window, points[i]))).ToArray());
            if (inside.Count > 0)
                entity.MoveStretchPointsAt(inside, offset);
        }
        transaction.Commit();
    }

    /// <summary>ROTATE: the selection turns about a base point by an angle in degrees.</summary>
    private void Rotate()
    {
        Editor editor = document.Editor;
        PromptSelectionResult selection = editor.GetSelection();
        if (selection.Status != PromptStatus.OK)
            return;
        PromptPointResult center = editor.GetPoint(new PromptPointOptions("\nSpecify base point: "));
        if (center.Status != PromptStatus.OK)
            return;
        // Only a typed number is read, as degrees counterclockwise about Z, whereas AutoCAD's
        // ROTATE also takes a picked angle, offers Copy and Reference, and follows the drawing's
        // angle settings.
        PromptDoubleResult angle = editor.GetDouble(new PromptDoubleOptions("\nSpecify rotation angle: "));
        if (angle.Status != PromptStatus.OK)
            return;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in selection.Value!.GetObjectIds())
            ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Rotation(angle.Value * Math.PI / 180, Vector3d.ZAxis, center.Value));
        transaction.Commit();
    }

    private void Erase()
    {
        PromptSelectionResult selection = document.Editor.GetSelection();
        if (selection.Status != PromptStatus.OK)
            return;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in selection.Value!.GetObjectIds())
            transaction.GetObject(id, OpenMode.ForWrite).Erase();
        transaction.Commit();
    }

    /// <summary>Grip editing: pick the entity, the grip nearest a point (made hot), then the new point.</summary>
    private void GripEdit()
    {
        Editor editor = document.Editor;
        PromptEntityResult picked = editor.GetEntity("\nSelect object: ");
        if (picked.Status != PromptStatus.OK)
            return;
        PromptPointResult gripAt = editor.GetPoint(new PromptPointOptions("\nSpecify grip: "));
        if (gripAt.Status != PromptStatus.OK)
            return;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        var entity = (Entity)transaction.GetObject(picked.ObjectId, OpenMode.ForWrite);
        var grips = new GripDataCollection();
        // The view unit size and grip size are fixed at 1 and 5 here, whereas AutoCAD passes the
        // current view's values.
        entity.GetGripPoints(grips, 1.0, 5, Vector3d.ZAxis, GetGripPointsFlags.GripPointsOnly);
        GripData? grip = grips.Cast<GripData>().OrderBy(candidate => candidate.GripPoint.DistanceTo(gripAt.Value)).FirstOrDefault();
        if (grip is null)
        {
            editor.WriteMessage("\nThe object has no grips.");
            return;
        }
        // A hot grip may take the edit over itself (returning it to warm ends the native drag).
        if (grip.OnHotGrip(picked.ObjectId, default) != GripData.ReturnValue.GripHotToWarm)
        {
            PromptPointResult to = editor.GetPoint(new PromptPointOptions("\nSpecify stretch point: ") { BasePoint = grip.GripPoint, UseBasePoint = true });
            if (to.Status != PromptStatus.OK)
                return;
            entity.MoveGripPointsAt(new GripDataCollection { grip }, to.Value - grip.GripPoint, MoveGripPointsFlags.Polar);
        }
        transaction.Commit();
    }
}
