using Autodesk.AutoCAD.DatabaseServices;

namespace LanleRel.AutoCAD;

internal static class DuctNetworkDeletion
{
    /// <summary>
    /// Erases the given network in one transaction and returns how many of its objects were
    /// erased by this call; ids that were null or already erased, and non-entities, do not count.
    /// </summary>
    public static int Erase(Database database, ObjectId[] objectIds)
    {
        int alreadyErased = objectIds.Count(id => !id.IsNull && id.IsErased);
        DuctEntityWriter.EraseObjects(database, objectIds);
        return objectIds.Count(id => !id.IsNull && id.IsErased) - alreadyErased;
    }
}
