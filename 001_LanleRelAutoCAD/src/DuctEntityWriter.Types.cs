/*
 * Holds the value types and the tally object used by the duct writer: an elbow's geometry that can
 * be split into its eleven parts by positional deconstruction, a point-and-axes frame along an
 * elbow, and a summary that accumulates counts and lengths per duct shape. DuctSummary is filled
 * one duct at a time through Add, and its totals are computed on each read rather than stored.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    public readonly partial record struct ElbowGeometry : IEquatable<ElbowGeometry>
    {
        /// <summary>
        /// The order of the out parameters fixes the order of positional patterns, so a
        /// deconstruction binds Previous first and TrimDistance last; reordering them silently
        /// changes what every caller receives.
        /// </summary>
        public void Deconstruct(
            out Point3d Previous,
            out Point3d Corner,
            out Point3d Next,
            out Point3d Start,
            out Point3d End,
            out Point3d Center,
            out Vector3d BendNormal,
            out Vector3d StartRadius,
            out double SignedAngle,
            out double Radius,
            out double TrimDistance)
        {
            Previous = this.Previous;
            Corner = this.Corner;
            Next = this.Next;
            Start = this.Start;
            End = this.End;
            Center = this.Center;
            BendNormal = this.BendNormal;
            StartRadius = this.StartRadius;
            SignedAngle = this.SignedAngle;
            Radius = this.Radius;
            TrimDistance = this.TrimDistance;
        }
    }

    public readonly record struct ElbowFrame(Point3d Point, Vector3d Tangent, Vector3d Normal, Vector3d Binormal);

    public sealed class DuctSummary
    {
        public int CircularCount { get; private set; }
        public int RectangularCount { get; private set; }
        public int FlexibleCount { get; private set; }
        public double CircularLength { get; private set; }
        public double RectangularLength { get; private set; }
        public double FlexibleLength { get; private set; }
        public int TotalCount => CircularCount + RectangularCount + FlexibleCount;
        public double TotalLength => CircularLength + RectangularLength + FlexibleLength;

        public void Add(Metadata.DuctMetadata metadata)
        {
            if (metadata.Shape == DuctShape.Circular)
            {
                CircularCount++;
                CircularLength += metadata.Length;
            }
            else if (metadata.Shape == DuctShape.Flexible)
            {
                FlexibleCount++;
                FlexibleLength += metadata.Length;
            }
            else
            {
                // Any DuctShape value other than Circular or Flexible is counted as rectangular,
                // so a new shape lands in these totals unless a branch is added.
                RectangularCount++;
                RectangularLength += metadata.Length;
            }
        }
    }
}
