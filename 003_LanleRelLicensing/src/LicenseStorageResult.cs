/*
 * Reports a storage load as one of three outcomes: missing, loaded with a record, or present but
 * corrupt with no record. Corrupt still reports Exists true, so callers check Exists first and
 * IsCorrupt next, as LicenseManager does.
 */
namespace LanleRel.Licensing
{
    public sealed class LicenseStorageResult
    {
        private LicenseStorageResult(bool exists, LicenseRecord? record, bool isCorrupt)
        {
            Exists = exists;
            Record = record;
            IsCorrupt = isCorrupt;
        }

        public bool Exists { get; }

        public LicenseRecord? Record { get; }

        public bool IsCorrupt { get; }

        public static LicenseStorageResult Missing()
        {
            return new LicenseStorageResult(false, null, false);
        }

        public static LicenseStorageResult Success(LicenseRecord record)
        {
            return new LicenseStorageResult(true, record, false);
        }

        public static LicenseStorageResult Corrupt()
        {
            return new LicenseStorageResult(true, null, true);
        }
    }
}
