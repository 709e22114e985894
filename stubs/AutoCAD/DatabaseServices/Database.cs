// Stand-in for AutoCAD's Database (AcDbDatabase) and HostApplicationServices: an in-memory drawing with its
// symbol tables, named-objects dictionary and running handles. DWG files are not read or written.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class Database : DisposableWrapper
{
    private long nextHandle = 1;

    /// <summary>
    /// Both arguments are ignored, so the default tables, records, layouts and dictionaries are
    /// always built. AutoCAD builds them only when buildDefaultDrawing is true and otherwise leaves
    /// the database for ReadDwgFile to fill.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager();
        BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
        LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
        LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
        TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
        RegAppTableId = AddObject(new RegAppTable(), ObjectId.Null);
        DimStyleTableId = AddObject(new DimStyleTable(), ObjectId.Null);
        NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);

        var named = (DBDictionary)Get(NamedObjectsDictionaryId);
        GroupDictionaryId = named.Put("ACAD_GROUP", new DBDictionary());
        LayoutDictionaryId = named.Put("ACAD_LAYOUT", new DBDictionary());

        Get<LinetypeTable>(LinetypeTableId).Put(new LinetypeTableRecord { Name = "ByBlock" });
        ByLayerLinetype = Get<LinetypeTable>(LinetypeTableId).Put(new LinetypeTableRecord { Name = "ByLayer" });
        Get<LinetypeTable>(LinetypeTableId).Put(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
        LayerZero = Get<LayerTable>(LayerTableId).Put(new LayerTableRecord { Name = "0" });
        Textstyle = Get<TextStyleTable>(TextStyleTableId).Put(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
        Get<RegAppTable>(RegAppTableId).Put(new RegAppTableRecord { Name = "ACAD" });
        Dimstyle = Get<DimStyleTable>(DimStyleTableId).Put(new DimStyleTableRecord { Name = "Standard" });
        ObjectId model = Get<BlockTable>(BlockTableId).Put(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        ObjectId paper = Get<BlockTable>(BlockTableId).Put(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
        ((DBDictionary)Get(LayoutDictionaryId)).Put("Model", new Layout { LayoutName = "Model", BlockTableRecordId = model, TabOrder = 0 });
        ((DBDictionary)Get(LayoutDictionaryId)).Put("Layout1", new Layout { LayoutName = "Layout1", BlockTableRecordId = paper, TabOrder = 1 });
        Clayer = LayerZero;
        Celtype = ByLayerLinetype;
        CurrentSpaceId = model;
    }

    public TransactionManager TransactionManager { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId LinetypeTableId { get; }
    public ObjectId TextStyleTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId DimStyleTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId GroupDictionaryId { get; }
    public ObjectId LayoutDictionaryId { get; }
    public ObjectId ByLayerLinetype { get; }
    public ObjectId LayerZero { get; }
    public ObjectId Clayer { get; set; }
    public ObjectId Celtype { get; set; }
    public ObjectId Textstyle { get; set; }
    public ObjectId Dimstyle { get; set; }
    public ObjectId CurrentSpaceId { get; set; }

    internal RegAppTable RegAppTable => Get<RegAppTable>(RegAppTableId);
    internal LayerTable LayerTable => Get<LayerTable>(LayerTableId);
    internal LinetypeTable LinetypeTable => Get<LinetypeTable>(LinetypeTableId);

    internal DBObject Get(ObjectId id) => id.Object!;
    internal T Get<T>(ObjectId id) where T : DBObject => (T)id.Object!;

    /// <summary>Makes the object database-resident: gives it a handle and an owner. Undone if the open transaction aborts.</summary>
    internal ObjectId AddObject(DBObject obj, ObjectId ownerId)
    {
        if (obj.IsResident) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        obj.CheckXDataApps(this);
        long handle = nextHandle++;
        obj.AttachTo(this, handle);
        obj.OwnerId = ownerId;
        // Undone with the transaction the owner was opened in (an open-close one is not on the stack).
        Transaction? opener = ownerId.Object?.OpenedBy is { IsActive: true } t ? t : null;
        (opener is OpenCloseTransaction ? opener : TransactionManager.TopTransaction ?? opener)?.Added(obj);
        return obj.ObjectId;
    }

    /// <summary>The stand-in holds drawings in memory only: reading a DWG file is not supported.</summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
        throw new Runtime.Exception(ErrorStatus.NotImplementedYet, $"The AutoCAD stand-in cannot read DWG files ({fileName}).");

    /// <summary>
    /// An empty body: there is no input file here, whereas AutoCAD finishes reading the drawing
    /// file and, when closeFile is true, closes it.
    /// </summary>
    public void CloseInput(bool closeFile) { }

    /// <summary>Cloning between databases needs a second drawing, which only ReadDwgFile could provide.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) =>
        throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "WblockCloneObjects is not supported by the AutoCAD stand-in.");

    /// <summary>
    /// A fixed list of names. AutoCAD takes the names from the .lin file itself, so a linetype
    /// defined there but not listed here gives UndefinedLineType in this stub.
    /// </summary>
    private static readonly string[] StandardLinetypes =
    [
        "BORDER", "BORDER2", "BORDERX2", "CENTER", "CENTER2", "CENTERX2", "DASHDOT", "DASHDOT2", "DASHDOTX2",
        "DASHED", "DASHED2", "DASHEDX2", "DIVIDE", "DIVIDE2", "DIVIDEX2", "DOT", "DOT2", "DOTX2",
        "HIDDEN", "HIDDEN2", "HIDDENX2", "PHANTOM", "PHANTOM2", "PHANTOMX2"
    ];

    /// <summary>Loads a linetype of the standard acad.lin / acadiso.lin files by name; "*" loads them all.</summary>
    public void LoadLineTypeFile(string linetypeName, string fileName)
    {
        string file = Path.GetFileName(fileName);
        // Only the file name is compared and no file is read, so any folder passes.
        if (!string.Equals(file, "acad.lin", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(file, "acadiso.lin", StringComparison.OrdinalIgnoreCase))
            throw new Runtime.Exception(ErrorStatus.FilerError, $"Linetype file not found: {fileName}");
        string[] names = linetypeName == "*"
            ? StandardLinetypes
            : StandardLinetypes.Where(n => string.Equals(n, linetypeName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (names.Length == 0)
            throw new Runtime.Exception(ErrorStatus.UndefinedLineType, $"Linetype {linetypeName} not found in {fileName}");
        LinetypeTable table = LinetypeTable;
        foreach (string name in names)
            if (!table.HasRecord(name))
                table.Put(new LinetypeTableRecord { Name = name, AsciiDescription = name });
    }

    /// <summary>The layer record of a name, or null (used for entity layer checks).</summary>
    internal LayerTableRecord? FindLayer(string name) =>
        LayerTable.Find(name) is { IsNull: false } id ? Get<LayerTableRecord>(id) : null;
}

public static partial class HostApplicationServices
{
    /// <summary>
    /// Null until code sets it; in AutoCAD it gives the active drawing's database.
    /// </summary>
    public static Database? WorkingDatabase { get; set; }
}

public enum FileOpenMode
{
    OpenForReadAndAllShare = 3
}

public enum DuplicateRecordCloning
{
    Ignore = 1
}

public sealed partial class IdMapping : DisposableWrapper { }

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1
}
