/*
 * Converts lengths between millimetres and two units read through DrawingSettingsStore: the
 * drawing's geometry unit and the user's input unit. Scale(DrawingUnit) gives drawing units per
 * millimetre, so going from millimetres multiplies and going back divides. The input-side members
 * look up the active database again on every call.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD
{
    internal static class DrawingUnitConverter
    {
        public static double MillimetersToDrawing(Database database, double millimeters)
        {
            // Scale is units per millimetre, so 250 mm in a Meters drawing gives 250 × 0.001 =
            // 0.25.
            return millimeters * Scale(database);
        }

        public static double DrawingToMillimeters(Database database, double drawingUnits)
        {
            // Every branch of Scale returns a nonzero factor, so this division is always defined.
            return drawingUnits / Scale(database);
        }

        public static DuctDimensions ToDrawing(Database database, DuctDimensions dimensions)
        {
            double scale = Scale(database);
            // Only the sizes for the given shape are scaled, and the length is clamped to at least
            // 1e-6, so a zero or negative length becomes a tiny positive one.
            switch (dimensions.Shape)
            {
                case DuctShape.Circular:
                    return DuctDimensions.Circular(
                        dimensions.Diameter * scale,
                        Math.Max(dimensions.Length * scale, 1e-6));

                case DuctShape.Flexible:
                    return DuctDimensions.Flexible(
                        dimensions.Diameter * scale,
                        Math.Max(dimensions.Length * scale, 1e-6));

                // Any shape other than Circular or Flexible is rebuilt as rectangular from its
                // width and height.
                default:
                    return DuctDimensions.Rectangular(
                        dimensions.Width * scale,
                        dimensions.Height * scale,
                        Math.Max(dimensions.Length * scale, 1e-6));
            }
        }

        public static double Scale(Database database)
        {
            // Reads the geometry unit, which can differ from the drawing unit used for input.
            return Scale(DrawingSettingsStore.ReadGeometryUnit(database));
        }

        public static DrawingUnit ActiveInputUnit
        {
            get
            {
                // With no active document, the working database is used instead.
                Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
                    ?? HostApplicationServices.WorkingDatabase;
                return DrawingSettingsStore.ReadDrawingUnit(database);
            }
        }

        public static double ToInput(double millimeters)
        {
            // For example, 1000 mm with Meters active gives 1000 × 0.001 = 1.
            return millimeters * Scale(ActiveInputUnit);
        }

        public static double FromInput(double value)
        {
            return value / Scale(ActiveInputUnit);
        }

        public static string InputSymbol
        {
            get
            {
                switch (ActiveInputUnit)
                {
                    case DrawingUnit.Centimeters:
                        return "cm";
                    case DrawingUnit.Meters:
                        return "m";
                    case DrawingUnit.Inches:
                        return "in";
                    default:
                        return "mm";
                }
            }
        }

        public static double Scale(DrawingUnit unit)
        {
            switch (unit)
            {
                case DrawingUnit.Centimeters:
                    return 0.1;
                case DrawingUnit.Meters:
                    return 0.001;
                case DrawingUnit.Inches:
                    // One inch is 25.4 mm, so 254 mm gives 10 in.
                    return 1.0 / 25.4;
                // Millimeters and any unlisted unit map to 1, matching the "mm" defaults in
                // InputSymbol and DisplayName.
                default:
                    return 1.0;
            }
        }

        public static string DisplayName(DrawingUnit unit)
        {
            switch (unit)
            {
                case DrawingUnit.Centimeters:
                    return "Centimeters (cm)";
                case DrawingUnit.Meters:
                    return "Meters (m)";
                case DrawingUnit.Inches:
                    return "Inches (in)";
                default:
                    return "Millimeters (mm)";
            }
        }
    }
}
