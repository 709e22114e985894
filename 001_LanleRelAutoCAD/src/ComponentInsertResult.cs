/*
 * Packs an editor prompt status, a point, a rotation and a wall-mounted damper flag into one
 * immutable value with value equality.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD;

internal readonly record struct ComponentInsertResult(Autodesk.AutoCAD.EditorInput.PromptStatus Status, Point3d Point, double Rotation, bool WallMountedDamper);
