/*
 * Keeps a COPY or MOVE from landing loose when the moved block reference carries component
 * metadata: after the normal transform, the block is re-placed onto a straight duct. Begin and End
 * bracket the command with a per-database Context. OnSelectionAdded marks that Context when the
 * selection holds a network entity, which turns snapping off for that command. TransformBy reads
 * the ducts once per Context, caches wall-terminal neck points per block definition, and passes
 * both to ComponentInsertJig.TrySnapCopy.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static LanleRel.AutoCAD.Metadata;

namespace LanleRel.AutoCAD
{
    // Snaps a copied or moved component onto straight ducts through the same
    // engine as the placement jig.
    internal sealed class ComponentCopyMagnet : TransformOverrule
    {
        /// <summary>
        /// A single overrule object is registered, so per-command state lives in Active rather than
        /// in instance fields.
        /// </summary>
        private static readonly ComponentCopyMagnet Instance = new();
        /// <summary>
        /// Keyed by database so that commands running in different open drawings keep separate
        /// state.
        /// </summary>
        private static readonly Dictionary<Database, Context> Active = new();

        private ComponentCopyMagnet()
        {
            // With this filter the overrule fires only for entities holding xdata under the
            // component application name.
            SetXDataFilter(ComponentMetadata.AppName);
        }

        internal static void Register()
        {
            Overrule.AddOverrule(RXClass.GetClass(typeof(BlockReference)), Instance, true);
        }

        internal static void Unregister()
        {
            Overrule.RemoveOverrule(RXClass.GetClass(typeof(BlockReference)), Instance);
            Active.Clear();
        }

        internal static void Begin(Document document, string command)
        {
            // Other commands get no Context, so TransformBy leaves their transforms untouched.
            if (command != "COPY" && command != "MOVE")
                return;
            Active[document.Database] = new Context();
        }

        internal static void End(Document document)
        {
            Active.Remove(document.Database);
        }

        internal static void OnSelectionAdded(object sender, SelectionAddedEventArgs e)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Nothing happens unless Begin has created a Context for the active drawing.
            if (document == null || !Active.TryGetValue(document.Database, out var context))
                return;

            using var transaction = document.Database.TransactionManager.StartTransaction();
            foreach (var id in e.AddedObjects.GetObjectIds())
            {
                if (id.IsErased)
                    continue;
                if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity &&
                    Metadata.TryRead(entity, out _))
                {
                    // One matching entity settles the question for the whole selection, so the
                    // loop stops there.
                    context.NetworkSelection = true;
                    return;
                }
            }
        }

        public override void TransformBy(Entity entity, Matrix3d transform)
        {
            // The base transform runs first, so Position, Rotation and BlockTransform already show
            // the moved block before snapping adjusts them.
            base.TransformBy(entity, transform);
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || !Active.TryGetValue(document.Database, out var context) ||
                context.NetworkSelection ||
                entity is not BlockReference component ||
                !ComponentMetadata.TryRead(entity, out var properties))
                return;

            // Loaded lazily on the first transformed component and reused for every later one in
            // the same command.
            context.Ducts ??= ComponentInsertJig.ReadStraightDucts(document.Database);
            Point3d? neck = null;
            if (ComponentLibrary.IsWallMountedTerminal(properties))
            {
                // Null results are cached too, so a definition without a wall connection is not
                // searched again.
                if (!context.Necks.TryGetValue(component.BlockTableRecord, out var localNeck))
                {
                    using var transaction = document.Database.TransactionManager.StartTransaction();
                    localNeck = DuctAirflowCalculator.ReadWallConnection(transaction, component, properties.Width);
                    context.Necks[component.BlockTableRecord] = localNeck;
                }
                if (localNeck is { } value)
                    neck = value.TransformBy(component.BlockTransform);
            }
            if (ComponentInsertJig.TrySnapCopy(document.Editor, document.Database, component,
                properties, context.Ducts, neck, out var position, out var rotation))
            {
                component.Position = position;
                component.Rotation = rotation;
            }
        }

        private sealed class Context
        {
            internal bool NetworkSelection;
            internal IReadOnlyList<DuctMetadata> Ducts;
            internal Dictionary<ObjectId, Point3d?> Necks { get; } = new();
        }
    }
}
