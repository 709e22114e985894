/*
 * Persists the duct plug-in's per-drawing settings as Xrecords in a named dictionary under the
 * drawing's named objects dictionary, and reads them back with fallbacks for anything missing or
 * malformed. Every reader finds its record through OpenDictionaryContaining, which prefers the
 * current dictionary and falls back to the legacy one. Each reader then checks the position and
 * type of every value in the record before trusting it. Writers open or create the current
 * dictionary, then replace or overwrite a single record whose slot 0 holds a version string and
 * whose later slots hold the values. Some entry points also push values into the shared static
 * DuctDefaults and FittingDefaults, and saving duct layers goes on to rewrite layer table records
 * and entity colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD
{
    /// <summary>
    /// Loads and saves drawing-portable defaults.
    /// </summary>
    internal static class DrawingSettingsStore
    {
        /// <summary>
        /// Name of the dictionary that every save in this class writes to; readers look here first
        /// for each record.
        /// </summary>
        private const string DictionaryName = "2DUCT";
        /// <summary>
        /// Older dictionary name that is searched only when the current dictionary lacks a given
        /// record. Nothing in this class writes to it, so a record found here is copied into the
        /// current dictionary the next time that value is saved, and the legacy copy stays in
        /// place.
        /// </summary>
        private const string LegacyDictionaryName = "CADVENT_MODERN";
        /// <summary>
        /// Keys of the individual Xrecords inside the dictionary. Each record holds a version
        /// string in slot 0, which some readers check and others ignore.
        /// </summary>
        private const string DefaultsRecordName = "DEFAULTS";
        private const string LayersRecordName = "DUCT_LAYERS";
        private const string ComponentStyleRecordName = "COMPONENT_STYLE";
        private const string AnnotationStyleRecordName = "ANNOTATION_STYLE";
        private const string FittingStyleRecordName = "FITTING_STYLE";
        private const string DrawingUnitsRecordName = "DRAWING_UNITS";
        private const string DuctDisplayRecordName = "DUCT_DISPLAY";
        /// <summary>
        /// Fallback annotation text height used when no usable height is stored; flow-data text
        /// falls back to half of it, which is 40 with this value.
        /// </summary>
        private const double DefaultAnnotationTextHeight = 80.0;
        /// <summary>
        /// Returned by ReadFlowDataSpacingFactor when slot 4 is missing or lies outside 0.25 to
        /// 4.0.
        /// </summary>
        private const double DefaultFlowDataSpacingFactor = 1.0;
        /// <summary>
        /// Used when the stored font name is missing, blank or whitespace; SaveAnnotationStyle
        /// stores this same name when it is given a blank one.
        /// </summary>
        private const string DefaultAnnotationFontName = "Arial";

        /// <summary>
        /// Applies the duct defaults stored in the drawing, if any, and the stored fitting settings.
        /// </summary>
        public static void LoadIntoDefaults(Database database)
        {
            // TryRead returns null when the defaults record is absent or its first four numbers
            // are not all doubles, and in that case the current DuctDefaults are left untouched.
            var loaded = TryRead(database);
            if (loaded != null)
            {
                DuctDefaults.Apply(loaded);
            }

            // Fitting settings are applied in every case. ReadFittingSettings yields the
            // FittingDefaults constants when nothing is stored, so loading a drawing without a
            // fitting record resets the fitting values to those constants instead of keeping
            // values from an earlier drawing.
            FittingDefaults.Apply(ReadFittingSettings(database));
        }

        /// <summary>
        /// Reads the duct display settings stored in the drawing.
        /// </summary>
        public static DuctDisplaySettings ReadDuctDisplaySettings(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Null means neither the current nor the legacy dictionary holds a display record.
                var dictionary = OpenDictionaryContaining(transaction, database, DuctDisplayRecordName);
                if (dictionary == null)
                {
                    return DuctDisplaySettings.Default;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(DuctDisplayRecordName), OpenMode.ForRead);
                using (var data = record.Data)
                {
                    var values = data?.AsArray();
                    // The expected layout is ["1", flanges flag, length, centreline flag]. Any
                    // other version string, a flag that is not a short, or a length that is
                    // non-finite or outside 25 to 100000 sends the whole record to
                    // DuctDisplaySettings.Default; the valid parts are not kept.
                    if (values == null || values.Length < 4 ||
                        !(values[0].Value is string version) || version != "1" ||
                        !(values[1].Value is short flanges) ||
                        !(values[2].Value is double length) ||
                        double.IsNaN(length) || double.IsInfinity(length) || length < 25.0 || length > 100000.0 ||
                        !(values[3].Value is short centreline))
                    {
                        return DuctDisplaySettings.Default;
                    }

                    // The flags are stored as shorts, and any nonzero value reads as true.
                    return new DuctDisplaySettings(flanges != 0, length, centreline != 0);
                }
            }
        }

        /// <summary>
        /// Stores duct model display options without constructing or modifying geometry.
        /// </summary>
        public static void SaveDuctDisplaySettings(Database database, DuctDisplaySettings settings)
        {
            // This is the same 25 to 100000 mm range the reader enforces, so a saved value reads
            // back instead of being discarded. NaN is rejected explicitly because every comparison
            // with NaN is false, and the range test alone would let it through.
            if (double.IsNaN(settings.DuctLengthMillimeters) || double.IsInfinity(settings.DuctLengthMillimeters) ||
                settings.DuctLengthMillimeters < 25.0 ||
                settings.DuctLengthMillimeters > 100000.0)
            {
                throw new ArgumentOutOfRangeException(nameof(settings), "Enter a duct length between 25 and 100000 mm.");
            }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The named objects dictionary is opened for read and is upgraded only when the
                // current dictionary has to be created.
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForRead);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                Xrecord record;
                // Unlike most savers here, this one overwrites an existing record's data in place
                // instead of removing the record and adding a new one. The dictionary is upgraded
                // for write only when a new record must be added.
                if (dictionary.Contains(DuctDisplayRecordName))
                {
                    record = (Xrecord)transaction.GetObject(dictionary.GetAt(DuctDisplayRecordName), OpenMode.ForWrite);
                }
                else
                {
                    dictionary.UpgradeOpen();
                    record = new Xrecord();
                    dictionary.SetAt(DuctDisplayRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }

                // The DXF group codes set each slot's type: 1 is a string, 40 a double and 70 a
                // 16-bit integer. The reader tests for exactly these types, so the flags must stay
                // shorts or they will be read back as defaults.
                using (var values = new ResultBuffer(new[]
                {
                    new TypedValue(1, "1"),
                    new TypedValue(70, (short)(settings.Flanges ? 1 : 0)),
                    new TypedValue(40, settings.DuctLengthMillimeters),
                    new TypedValue(70, (short)(settings.CircularCenterline ? 1 : 0)),
                }))
                {
                    record.Data = values;
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Reads the working unit stored for this drawing.
        /// </summary>
        public static DrawingUnit ReadDrawingUnit(Database database)
        {
            // Returns the working unit from slot 1 of the units record, or Millimeters.
            return ReadUnit(database, false);
        }

        /// <summary>
        /// Reads the unit stored for geometry inserted into this drawing.
        /// </summary>
        public static DrawingUnit ReadGeometryUnit(Database database)
        {
            // Returns slot 2 when it parses; otherwise it returns the same value as
            // ReadDrawingUnit.
            return ReadUnit(database, true);
        }

        /// <summary>
        /// The units record is [version, working unit, optional geometry unit], with each unit
        /// stored as its enum name; the version string is not checked. If the record is missing or
        /// the working unit does not parse, both callers get Millimeters. Names parse without
        /// regard to case, so ["2", "MILLIMETERS"] gives Millimeters for both calls, and a geometry
        /// slot that does not parse also falls back to the working unit.
        /// </summary>
        private static DrawingUnit ReadUnit(Database database, bool geometry)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, DrawingUnitsRecordName);
                if (dictionary == null)
                {
                    return DrawingUnit.Millimeters;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(DrawingUnitsRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data == null || data.Length < 2 ||
                    !(data[1].Value is string value) ||
                    !Enum.TryParse(value, true, out DrawingUnit unit))
                {
                    return DrawingUnit.Millimeters;
                }

                if (geometry && data.Length > 2 &&
                    data[2].Value is string geometryValue &&
                    Enum.TryParse(geometryValue, true, out DrawingUnit geometryUnit))
                {
                    unit = geometryUnit;
                }

                transaction.Commit();
                return unit;
            }
        }

        /// <summary>
        /// Stores 2Duct's working unit for this drawing without changing AutoCAD's global unit setting.
        /// </summary>
        public static void SaveDrawingUnit(Database database, DrawingUnit unit)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The stored geometry unit is kept. With no units record in either dictionary, the
                // new working unit fills both slots. Otherwise the geometry unit read from the
                // drawing (or its fallback) is written back unchanged, so only the working unit
                // changes.
                var geometryUnit = OpenDictionaryContaining(transaction, database, DrawingUnitsRecordName) == null
                    ? unit
                    : ReadGeometryUnit(database);
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                // A version "2" record holding both units by enum name, in the slots ReadUnit
                // parses.
                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(
                    new TypedValue(1, "2"),
                    new TypedValue(1, unit.ToString()),
                    new TypedValue(1, geometryUnit.ToString())),
                };

                // Any old record is removed and the new one is added under the same key. The
                // finally block disposes the new record's managed wrapper whether or not the
                // commit is reached.
                try
                {
                    if (dictionary.Contains(DrawingUnitsRecordName))
                    {
                        dictionary.Remove(DrawingUnitsRecordName);
                    }

                    dictionary.SetAt(DrawingUnitsRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                    transaction.Commit();
                }
                finally
                {
                    record.Dispose();
                }
            }
        }

        /// <summary>
        /// The record layout is [version, rectangular ratio, circular ratio, neck length, optional
        /// grille neck length]. A missing record, fewer than four values, or non-double values in
        /// slots 1 to 3 give the FittingDefaults constants. On a successful read both ratios go
        /// through the normalizers, so stored ratios outside the accepted range are corrected
        /// rather than rejected.
        /// </summary>
        public static FittingSettings ReadFittingSettings(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, FittingStyleRecordName);
                if (dictionary == null)
                {
                    return new FittingSettings(FittingDefaults.DefaultRectangularElbowRatio, FittingDefaults.DefaultCircularElbowRatio, FittingDefaults.DefaultNeckLength, FittingDefaults.DefaultGrilleNeckLength);
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(FittingStyleRecordName), OpenMode.ForRead);
                var values = record.Data?.AsArray();
                if (values == null || values.Length < 4 ||
                    !(values[1].Value is double ductRatio) ||
                    !(values[2].Value is double jointRatio) ||
                    !(values[3].Value is double neckLength))
                {
                    return new FittingSettings(FittingDefaults.DefaultRectangularElbowRatio, FittingDefaults.DefaultCircularElbowRatio, FittingDefaults.DefaultNeckLength, FittingDefaults.DefaultGrilleNeckLength);
                }

                // A zero or negative stored neck length is replaced by the default.
                var resolvedNeckLength = neckLength > 0.0
                    ? neckLength
                    : FittingDefaults.DefaultNeckLength;
                // A version "1" record whose neck length is 70 (within 0.001) is treated as
                // holding no custom value and takes the current default. For example, 70.0 in a
                // version "1" record reads as DefaultNeckLength, while 70.0 in a version "3"
                // record stays 70.
                if (values[0].Value is string version &&
                    string.Equals(version, "1", StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(resolvedNeckLength - 70.0) < 0.001)
                {
                    resolvedNeckLength = FittingDefaults.DefaultNeckLength;
                }

                transaction.Commit();

                // The grille neck length sits at index 4, which older records may lack, so it falls
                // back to 70 when missing or not positive.
                var grilleNeckLength = values.Length > 4 && values[4].Value is double storedGrilleNeckLength && storedGrilleNeckLength > 0.0
                    ? storedGrilleNeckLength
                    : FittingDefaults.DefaultGrilleNeckLength;
                return new FittingSettings(
                    FittingDefaults.NormalizeRectangularRatio(ductRatio),
                    FittingDefaults.NormalizeCircularRatio(jointRatio),
                    resolvedNeckLength,
                    grilleNeckLength);
            }
        }

        public static void SaveFittingSettings(Database database, FittingSettings settings)
        {
            // Ratios are normalized and non-positive lengths replaced before writing, so the
            // stored record and the in-memory FittingDefaults hold the same values.
            var normalized = new FittingSettings(
                FittingDefaults.NormalizeRectangularRatio(settings.RectangularElbowRatio),
                FittingDefaults.NormalizeCircularRatio(settings.CircularElbowRatio),
                settings.NeckLength > 0.0 ? settings.NeckLength : FittingDefaults.DefaultNeckLength,
                settings.GrilleNeckLength > 0.0 ? settings.GrilleNeckLength : FittingDefaults.DefaultGrilleNeckLength);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                // A version "3" layout with the grille neck length in slot 4, the slot that older
                // records may lack.
                var record = new Xrecord
                {
                    Data = new ResultBuffer(
                        new TypedValue(1, "3"),
                        new TypedValue(40, normalized.RectangularElbowRatio),
                        new TypedValue(40, normalized.CircularElbowRatio),
                        new TypedValue(40, normalized.NeckLength),
                        new TypedValue(40, normalized.GrilleNeckLength)),
                };

                // The existing record is replaced by a new one, and the finally block disposes the
                // new record's wrapper on every path.
                try
                {
                    if (dictionary.Contains(FittingStyleRecordName))
                    {
                        dictionary.Remove(FittingStyleRecordName);
                    }

                    dictionary.SetAt(FittingStyleRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                    transaction.Commit();
                    // FittingDefaults is updated only after the commit returns, so a save that
                    // throws leaves the in-memory values unchanged.
                    FittingDefaults.Apply(normalized);
                }
                finally
                {
                    record.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves the current unit-free duct defaults to the drawing.
        /// </summary>
        public static void SaveDefaults(Database database)
        {
            // Writes the in-memory DuctDefaults rather than any values passed in, so callers set
            // DuctDefaults first. The layout is version "2", diameter, width, height, length,
            // normalized service name, shape name and reducer type name, matching the slots
            // TryRead parses. The service colour index is not stored; TryRead derives it again
            // from the layer definitions.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(
                        new TypedValue(1, "2"),
                        new TypedValue(40, DuctDefaults.CircularDiameter),
                        new TypedValue(40, DuctDefaults.RectangularWidth),
                        new TypedValue(40, DuctDefaults.RectangularHeight),
                        new TypedValue(40, DuctDefaults.Length),
                        new TypedValue(1, DuctLayerStyle.NormalizeName(DuctDefaults.Service)),
                        new TypedValue(1, DuctDefaults.Shape.ToString()),
                        new TypedValue(1, DuctDefaults.ReducerType.ToString())),
                };

                // Replaces any existing defaults record; the wrapper is disposed whether or not
                // the commit runs.
                try
                {
                    if (dictionary.Contains(DefaultsRecordName))
                    {
                        dictionary.Remove(DefaultsRecordName);
                    }

                    dictionary.SetAt(DefaultsRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                    transaction.Commit();
                }
                finally
                {
                    record.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads slot 1 of the component style record as a 32-bit integer, which the saver writes
        /// with group code 90. Missing or mistyped data gives ComponentStyle.DefaultColorRgb, and a
        /// stored value is passed through NormalizeColorRgb again on read.
        /// </summary>
        public static int ReadComponentColorRgb(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, ComponentStyleRecordName);
                if (dictionary == null)
                {
                    return ComponentStyle.DefaultColorRgb;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(ComponentStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data == null || data.Length < 2 || !(data[1].Value is int colorRgb))
                {
                    return ComponentStyle.DefaultColorRgb;
                }

                transaction.Commit();
                return ComponentStyle.NormalizeColorRgb(colorRgb);
            }
        }

        /// <summary>
        /// The colour is normalized before it is written, so the record holds the same value the
        /// reader returns.
        /// </summary>
        public static void SaveComponentColorRgb(Database database, int rgb)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                // A version "1" record whose only value is the normalized RGB integer in slot 1.
                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(
                        new TypedValue(1, "1"),
                        new TypedValue(90, ComponentStyle.NormalizeColorRgb(rgb))),
                };

                try
                {
                    if (dictionary.Contains(ComponentStyleRecordName))
                    {
                        dictionary.Remove(ComponentStyleRecordName);
                    }

                    dictionary.SetAt(ComponentStyleRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                    transaction.Commit();
                }
                finally
                {
                    record.Dispose();
                }
            }
        }

        /// <summary>
        /// Slot 1 of the annotation record. A missing record, a non-double value or a value at or
        /// below zero gives 80.
        /// </summary>
        public static double ReadAnnotationTextHeight(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary == null)
                {
                    return DefaultAnnotationTextHeight;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data == null || data.Length < 2 ||
                    !(data[1].Value is double textHeight) ||
                    textHeight <= 0.0)
                {
                    return DefaultAnnotationTextHeight;
                }

                transaction.Commit();
                return textHeight;
            }
        }

        /// <summary>
        /// Prefers an explicit positive flow-data height in slot 3. Without one it uses half the
        /// stored annotation height, and failing that half the default. For example, a record with
        /// 100.0 in slot 1 and no slot 3 gives 50, and no record at all gives 40.
        /// </summary>
        public static double ReadFlowDataTextHeight(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary == null)
                {
                    return DefaultAnnotationTextHeight / 2.0;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data != null && data.Length > 3 &&
                    data[3].Value is double flowDataHeight &&
                    flowDataHeight > 0.0)
                {
                    return flowDataHeight;
                }

                transaction.Commit();
                return data != null && data.Length > 1 && data[1].Value is double storedAnnotationHeight && storedAnnotationHeight > 0.0
                    ? storedAnnotationHeight / 2.0
                    : DefaultAnnotationTextHeight / 2.0;
            }
        }

        /// <summary>
        /// Slot 4 is accepted only between 0.25 and 4.0 inclusive. SaveAnnotationStyle writes 1.0
        /// there, so records written by it read back as 1.0.
        /// </summary>
        public static double ReadFlowDataSpacingFactor(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary == null)
                {
                    return DefaultFlowDataSpacingFactor;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data != null && data.Length > 4 &&
                    data[4].Value is double spacingFactor &&
                    spacingFactor >= 0.25 && spacingFactor <= 4.0)
                {
                    return spacingFactor;
                }

                transaction.Commit();
                return DefaultFlowDataSpacingFactor;
            }
        }

        /// <summary>
        /// Changes only the height. The font is read from the drawing, and the overload it calls
        /// also re-reads the flow-data height, spacing and placement and writes them back.
        /// </summary>
        public static void SaveAnnotationTextHeight(Database database, double height)
        {
            SaveAnnotationStyle(database, height, ReadAnnotationFontName(database));
        }

        /// <summary>
        /// Uses the millimetre spacing stored in slot 5 when it is present and non-negative; a
        /// record written before that slot existed falls through to the conversion below.
        /// </summary>
        public static double ReadFlowDataSpacingMillimeters(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary != null)
                {
                    var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                    var data = record.Data?.AsArray();
                    if (data != null && data.Length > 5 && data[5].Value is double spacingMillimeters && spacingMillimeters >= 0.0)
                    {
                        return spacingMillimeters;
                    }
                }
            }

            // spacing = max(0, annotation × (5/3 × factor − 1) − flow × 0.25). With the fallbacks
            // 80, 40 and 1.0 this is 80 × 0.667 − 10 ≈ 43.33. With a factor of 0.25 the first term
            // is negative and the result clamps to 0.
            var annotationHeight = ReadAnnotationTextHeight(database);
            var flowDataHeight = ReadFlowDataTextHeight(database);
            var factor = ReadFlowDataSpacingFactor(database);
            const double MillimetersPerFactorUnit = 5.0 / 3.0;
            return Math.Max(0.0, annotationHeight * (MillimetersPerFactorUnit * factor - 1.0) - flowDataHeight * 0.25);
        }

        /// <summary>
        /// Slot 6 must equal "Side" under an ordinal comparison. Any other value, including a
        /// differently cased "side", or a missing slot gives Below.
        /// </summary>
        public static FlowLabelPlacement ReadFlowDataPlacement(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary == null)
                {
                    return FlowLabelPlacement.Below;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                return data != null && data.Length > 6 && string.Equals(data[6].Value as string, nameof(FlowLabelPlacement.Side), StringComparison.Ordinal)
                    ? FlowLabelPlacement.Side
                    : FlowLabelPlacement.Below;
            }
        }

        /// <summary>
        /// Slot 2 of the annotation record, returned trimmed; a missing name or one that is only
        /// whitespace gives Arial.
        /// </summary>
        public static string ReadAnnotationFontName(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionaryContaining(transaction, database, AnnotationStyleRecordName);
                if (dictionary == null)
                {
                    return DefaultAnnotationFontName;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(AnnotationStyleRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data == null || data.Length < 3 ||
                    !(data[2].Value is string fontName) ||
                    string.IsNullOrWhiteSpace(fontName))
                {
                    return DefaultAnnotationFontName;
                }

                transaction.Commit();
                return fontName.Trim();
            }
        }

        public static void SaveAnnotationStyle(Database database, double height, string fontName)
        {
            // Keeps the stored flow-data height, spacing and placement, and changes only the
            // height and the font.
            SaveAnnotationStyle(database, height, ReadFlowDataTextHeight(database), ReadFlowDataSpacingMillimeters(database), ReadFlowDataPlacement(database), fontName);
        }

        public static void SaveAnnotationStyle(Database database, double height, double flowDataHeight, string fontName)
        {
            // Keeps the stored spacing and placement.
            SaveAnnotationStyle(database, height, flowDataHeight, ReadFlowDataSpacingMillimeters(database), ReadFlowDataPlacement(database), fontName);
        }

        public static void SaveAnnotationStyle(Database database, double height, double flowDataHeight,
            double flowDataSpacingFactor, string fontName)
        {
            const double MillimetersPerFactorUnit = 5.0 / 3.0;
            // Converts a spacing factor to millimetres with the same formula
            // ReadFlowDataSpacingMillimeters uses as its fallback, and only millimetres are
            // stored. For example, height 80, flow height 40 and factor 2 give 80 × (10/3 − 1) −
            // 10 ≈ 176.67.
            var spacingMillimeters = Math.Max(0.0, height * (MillimetersPerFactorUnit * flowDataSpacingFactor - 1.0) - flowDataHeight * 0.25);
            SaveAnnotationStyle(database, height, flowDataHeight, spacingMillimeters, ReadFlowDataPlacement(database), fontName);
        }

        public static void SaveAnnotationStyle(Database database, double height, double flowDataHeight,
            double flowDataSpacingMillimeters, FlowLabelPlacement placement, string fontName)
        {
            // Every overload ends here. A height at or below zero becomes 80, a flow height at or
            // below zero becomes half the normalized height, spacing is clamped to 0..10000, and a
            // blank font becomes Arial while any other font name is trimmed.
            var normalizedHeight = height > 0.0 ? height : DefaultAnnotationTextHeight;
            var normalizedFlowDataHeight = flowDataHeight > 0.0 ? flowDataHeight : normalizedHeight / 2.0;
            var normalizedSpacing = Math.Max(0.0, Math.Min(10000.0, flowDataSpacingMillimeters));
            var normalizedFont = string.IsNullOrWhiteSpace(fontName) ? DefaultAnnotationFontName : fontName.Trim();
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                // A version "5" record read by position: 1 height, 2 font, 3 flow height, 4
                // spacing factor (fixed at 1.0), 5 spacing in millimetres, 6 placement name.
                // Reordering these slots changes what every annotation reader above returns.
                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(
                        new TypedValue(1, "5"),
                        new TypedValue(40, normalizedHeight),
                        new TypedValue(1, normalizedFont),
                        new TypedValue(40, normalizedFlowDataHeight),
                        new TypedValue(40, 1.0),
                        new TypedValue(40, normalizedSpacing),
                        new TypedValue(1, placement.ToString())),
                };

                try
                {
                    // The record is removed and re-added rather than edited; the finally block
                    // disposes the new wrapper.
                    if (dictionary.Contains(AnnotationStyleRecordName))
                    {
                        dictionary.Remove(AnnotationStyleRecordName);
                    }

                    dictionary.SetAt(AnnotationStyleRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                    transaction.Commit();
                }
                finally
                {
                    record.Dispose();
                }
            }
        }

        public static IReadOnlyList<DuctLayerDefinition> ReadDuctLayers(Database database)
        {
            // Wraps the transaction-based reader in its own transaction, which yields the built-in
            // default definitions when nothing usable is stored.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var definitions = ReadDuctLayers(transaction, database);
                transaction.Commit();
                return definitions;
            }
        }

        public static void SaveDuctLayers(Database database, IEnumerable<DuctLayerDefinition> definitions)
        {
            // The definitions are normalized and stored as a version "4" record of name, colour
            // index and RGB triples, with -1 written for no RGB because the reader ignores
            // negative RGB values. Separate transactions then run in order: point
            // DuctDefaults.Service at an existing definition and save the defaults, create or
            // update the layer table records, reset entities on those layers to ByLayer colour,
            // and finally read the record back and throw if it differs.
            var normalized = DuctLayerStyle.NormalizeDefinitions(definitions);
            var values = new List<TypedValue>
            {
                new TypedValue(1, "4"),
            };
            foreach (var definition in normalized)
            {
                values.Add(new TypedValue(1, definition.Name));
                values.Add(new TypedValue(70, definition.ColorIndex));
                values.Add(new TypedValue(90, definition.Rgb ?? -1));
            }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                // An existing layers record is overwritten in place; otherwise a new record is
                // added to the dictionary.
                if (dictionary.Contains(LayersRecordName))
                {
                    var existingRecord = (Xrecord)transaction.GetObject(dictionary.GetAt(LayersRecordName), OpenMode.ForWrite);
                    existingRecord.Data = new ResultBuffer(values.ToArray());
                }
                else
                {
                    var record = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
                    dictionary.SetAt(LayersRecordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }

                transaction.Commit();
            }

            // If the current service name, compared without case, matches no definition, the first
            // normalized definition becomes the service. In either branch the service takes that
            // definition's casing and its preview colour index.
            var selected = DuctLayerStyle.NormalizeName(DuctDefaults.Service);
            var selectedDefinition = normalized.FirstOrDefault(definition =>
                string.Equals(definition.Name, selected, StringComparison.OrdinalIgnoreCase));
            if (selectedDefinition == null)
            {
                DuctDefaults.Service = normalized[0].Name;
                DuctDefaults.ServiceColorIndex = DuctLayerStyle.PreviewColorIndex(normalized[0]);
            }
            else
            {
                DuctDefaults.Service = selectedDefinition.Name;
                DuctDefaults.ServiceColorIndex = DuctLayerStyle.PreviewColorIndex(selectedDefinition);
            }

            // Persists the possibly changed service before the layer table is touched.
            SaveDefaults(database);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Layer table records are created or updated and committed in their own
                // transaction before entities are recoloured.
                EnsureDuctLayerTableRecords(database, transaction, normalized);
                transaction.Commit();
            }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                RefreshEntitiesUsingDuctLayers(database, transaction, normalized);
                // Queues the recoloured entities for a graphics update within this transaction.
                database.TransactionManager.QueueForGraphicsFlush();
                transaction.Commit();
            }

            // Reads the record back through the normal reader. Because it is version "4", no
            // legacy colour upgrade applies, and the comparison also fails if the order changed.
            var roundTrip = ReadDuctLayers(database);
            if (!DefinitionsMatch(normalized, roundTrip))
            {
                throw new InvalidOperationException("AutoCAD did not retain the updated 2Duct layer settings.");
            }
        }

        public static void EnsureDuctLayerTableRecords(Database database, Transaction transaction)
        {
            // Reads the stored definitions and updates the layer table in the caller's
            // transaction; nothing persists until the caller commits.
            EnsureDuctLayerTableRecords(database, transaction, ReadDuctLayers(transaction, database));
        }

        private static void EnsureDuctLayerTableRecords(Database database, Transaction transaction, IEnumerable<DuctLayerDefinition> definitions)
        {
            // The definitions are normalized again, so callers may pass lists that have not been
            // cleaned. The table is upgraded for write only when a layer has to be added.
            var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (var definition in DuctLayerStyle.NormalizeDefinitions(definitions))
            {
                var name = DuctLayerStyle.LayerName(definition.Name);
                // An existing layer gets the definition's colour and description and is made
                // visible, which overrides any on, freeze or lock state the user set on it.
                if (table.Has(name))
                {
                    var record = (LayerTableRecord)transaction.GetObject(table[name], OpenMode.ForWrite);
                    record.Color = DuctLayerStyle.ToAcadColor(definition);
                    record.Description = "2Duct - " + definition.Name;
                    MakeLayerVisible(record);
                }
                else
                {
                    table.UpgradeOpen();
                    // The new record is added to the table and the transaction before the using
                    // block disposes its managed wrapper.
                    using (var record = new LayerTableRecord())
                    {
                        record.Name = name;
                        record.Color = DuctLayerStyle.ToAcadColor(definition);
                        record.Description = "2Duct - " + definition.Name;
                        MakeLayerVisible(record);
                        table.Add(record);
                        transaction.AddNewlyCreatedDBObject(record, true);
                    }
                }
            }
        }

        private static void MakeLayerVisible(LayerTableRecord layer)
        {
            // This runs on both the create and the update paths, so each time layer records are
            // ensured, a duct layer that was turned off, frozen, locked or hidden is reset.
            layer.IsOff = false;
            layer.IsFrozen = false;
            layer.IsLocked = false;
            layer.IsHidden = false;
            layer.IsPlottable = true;
        }

        private static DuctDefaultValues TryRead(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The defaults record is [version, diameter, width, height, length, optional
                // service, optional shape, optional reducer type]. The four numbers must all be
                // doubles, or null is returned.
                var dictionary = OpenDictionaryContaining(transaction, database, DefaultsRecordName);
                if (dictionary == null)
                {
                    return null;
                }

                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(DefaultsRecordName), OpenMode.ForRead);
                var data = record.Data?.AsArray();
                if (data == null || data.Length < 5 ||
                    !(data[1].Value is double circular) ||
                    !(data[2].Value is double width) ||
                    !(data[3].Value is double height) ||
                    !(data[4].Value is double length))
                {
                    return null;
                }

                transaction.Commit();
                // The layer definitions are read after the commit, in their own transaction, to
                // resolve the service's preview colour.
                var layerDefinitions = ReadDuctLayers(database);
                // Records without a service string keep Supply; a stored name is normalized.
                var service = "Supply";
                if (data.Length > 5 && data[5].Value is string storedLayer)
                {
                    service = DuctLayerStyle.NormalizeName(storedLayer);
                }

                var shape = DuctShape.Circular;
                // Shape and reducer type match with case. A missing or unknown value keeps Circular
                // or Symmetric.
                if (data.Length > 6 &&
                    data[6].Value is string storedShape &&
                    Enum.TryParse(storedShape, out DuctShape parsedShape))
                {
                    shape = parsedShape;
                }

                var reducerType = DuctReducerType.Symmetric;
                if (data.Length > 7 &&
                    data[7].Value is string storedReducerType &&
                    Enum.TryParse(storedReducerType, out DuctReducerType parsedReducerType))
                {
                    reducerType = parsedReducerType;
                }

                // When the service matches no definition, a temporary definition is built with a
                // colour index that DuctLayerStyle chooses against the existing list, so a preview
                // colour is still available.
                var layerDefinition = layerDefinitions.FirstOrDefault(
                    definition => string.Equals(definition.Name, service, StringComparison.OrdinalIgnoreCase)) ??
                    new DuctLayerDefinition(service, DuctLayerStyle.ColorIndex(service, layerDefinitions));
                return new DuctDefaultValues(
                    circular,
                    width,
                    height,
                    length,
                    service,
                    DuctLayerStyle.PreviewColorIndex(layerDefinition),
                    shape,
                    reducerType);
            }
        }

        private static IReadOnlyList<DuctLayerDefinition> ReadDuctLayers(Transaction transaction, Database database)
        {
            // Versions "2", "3" and "4" store triples of name, colour index and RGB; any other
            // version string, or none, is read as pairs of name and colour index. For example,
            // ["4", "A", 12, -1, "B", 20, 255] gives A with no RGB and B with RGB 255.
            var dictionary = OpenDictionaryContaining(transaction, database, LayersRecordName);
            if (dictionary == null)
            {
                return DuctLayerStyle.DefaultDefinitions;
            }

            var record = (Xrecord)transaction.GetObject(dictionary.GetAt(LayersRecordName), OpenMode.ForRead);
            var completeData = record.Data?.AsArray();
            // Fewer than three values cannot hold one complete entry after the version, so the
            // defaults are used.
            if (completeData == null || completeData.Length < 3)
            {
                return DuctLayerStyle.DefaultDefinitions;
            }

            var parsed = new List<DuctLayerDefinition>();
            var version = completeData[0].Value as string;
            var stride = string.Equals(version, "2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(version, "3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(version, "4", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
            // The loop continues while both a name and a colour index fit, so a trailing partial
            // entry is dropped. An entry whose name is not a string or whose colour is not a short
            // is skipped, and the stride still advances by a full entry.
            for (int i = 1; i + 1 < completeData.Length; i += stride)
            {
                if (!(completeData[i].Value is string name) || !(completeData[i + 1].Value is short colorIndex))
                {
                    continue;
                }

                int? rgb = null;
                // A missing, non-integer or negative RGB slot leaves RGB unset, so the -1 written
                // for no RGB reads back as null.
                if (stride == 3 && i + 2 < completeData.Length && completeData[i + 2].Value is int rgbBits && rgbBits >= 0)
                {
                    rgb = rgbBits;
                }

                parsed.Add(new DuctLayerDefinition(name, colorIndex, rgb));
            }

            var normalized = DuctLayerStyle.NormalizeDefinitions(parsed);
            // Only version "4" records bypass the legacy colour upgrade; older versions have their
            // recognized old default colours replaced.
            return string.Equals(version, "4", StringComparison.OrdinalIgnoreCase) ? normalized : UpgradeLegacyDefaultColors(normalized);
        }

        private static IReadOnlyList<DuctLayerDefinition> UpgradeLegacyDefaultColors(IEnumerable<DuctLayerDefinition> definitions)
        {
            // Each definition that shares a name (compared without case) with a built-in default
            // and still carries an older default colour is replaced wholesale by the current
            // built-in definition. All other definitions pass through unchanged.
            var defaults = DuctLayerStyle.DefaultDefinitions.ToDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase);
            return definitions.Select(definition =>
            {
                return !defaults.TryGetValue(definition.Name, out var currentDefault) || !IsLegacyDefaultColor(definition)
                    ? definition
                    : currentDefault;
            }).ToList();
        }

        private static bool IsLegacyDefaultColor(DuctLayerDefinition definition)
        {
            // Supply and Return match either a plain colour index with no RGB or one specific RGB
            // value; Extract and Fresh match only a colour index with no RGB; any other name
            // returns false.
            if (string.Equals(definition.Name, "Supply", StringComparison.OrdinalIgnoreCase))
            {
                return (!definition.Rgb.HasValue && definition.ColorIndex == 1) ||
                       definition.Rgb == DuctLayerStyle.RgbValue(System.Drawing.Color.FromArgb(180, 55, 55));
            }

            if (string.Equals(definition.Name, "Return", StringComparison.OrdinalIgnoreCase))
            {
                return (!definition.Rgb.HasValue && definition.ColorIndex == 5) ||
                       definition.Rgb == DuctLayerStyle.RgbValue(System.Drawing.Color.FromArgb(50, 95, 170));
            }

            // && binds tighter than ||, so this reads as (Extract with index 30 and no RGB) or
            // (Fresh with index 4 and no RGB).
            return string.Equals(definition.Name, "Extract", StringComparison.OrdinalIgnoreCase) && !definition.Rgb.HasValue && definition.ColorIndex == 30 ||
                   string.Equals(definition.Name, "Fresh", StringComparison.OrdinalIgnoreCase) && !definition.Rgb.HasValue && definition.ColorIndex == 4;
        }

        private static void RefreshEntitiesUsingDuctLayers(
            Database database,
            Transaction transaction,
            IEnumerable<DuctLayerDefinition> definitions)
        {
            // The set holds full layer names, not service names, compared without case, matching
            // how Entity.Layer is tested below.
            var layerNames = new HashSet<string>(
                definitions.Select(definition => DuctLayerStyle.LayerName(definition.Name)),
                StringComparer.OrdinalIgnoreCase);
            // Only layout blocks (model and paper space) are scanned, so entities inside ordinary
            // block definitions keep their colour.
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId blockTableRecordId in blockTable)
            {
                var block = transaction.GetObject(blockTableRecordId, OpenMode.ForRead, false) as BlockTableRecord;
                if (block == null || !block.IsLayout)
                {
                    continue;
                }

                foreach (ObjectId objectId in block)
                {
                    // Erased ids are skipped before they are opened.
                    if (objectId.IsErased)
                    {
                        continue;
                    }

                    var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null ||
                        !layerNames.Contains(entity.Layer))
                    {
                        continue;
                    }

                    // The last argument allows opening entities on locked layers, so entities on
                    // locked duct layers are recoloured too. ByLayer with index 256 makes each
                    // entity follow the layer colour just written.
                    var writable = (Entity)transaction.GetObject(objectId, OpenMode.ForWrite, false, true);
                    writable.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                }
            }
        }

        private static bool DefinitionsMatch(
            IReadOnlyList<DuctLayerDefinition> expected,
            IReadOnlyList<DuctLayerDefinition> actual)
        {
            // The lists must match by position: names compare without case, colour index and RGB
            // must be equal, and a different count or order is a mismatch.
            if (expected.Count != actual.Count)
            {
                return false;
            }

            for (int i = 0; i < expected.Count; i++)
            {
                if (!string.Equals(expected[i].Name, actual[i].Name, StringComparison.OrdinalIgnoreCase) ||
                    expected[i].ColorIndex != actual[i].ColorIndex ||
                    expected[i].Rgb != actual[i].Rgb)
                {
                    return false;
                }
            }

            return true;
        }

        private static DBDictionary OpenDictionaryContaining(Transaction transaction, Database database, string recordName)
        {
            // Checks the current dictionary, then the legacy one, and returns the first that holds
            // the named record, or null. The choice is made per record, so one drawing can serve
            // some records from each dictionary.
            var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            foreach (var candidateName in new[] { DictionaryName, LegacyDictionaryName })
            {
                if (!dictionary.Contains(candidateName))
                {
                    continue;
                }

                var candidate = (DBDictionary)transaction.GetObject(dictionary.GetAt(candidateName), OpenMode.ForRead);
                if (candidate.Contains(recordName))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
