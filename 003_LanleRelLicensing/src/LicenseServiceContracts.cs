/*
 * Injectable sources for the machine fingerprint and current UTC time, plus storage that loads,
 * saves or deletes the license record, loading and saving against a machine hash.
 */
namespace LanleRel.Licensing
{
    public interface IMachineFingerprintProvider
    {
        MachineFingerprintInfo GetCurrent();
    }

    public interface ISystemClock
    {
        System.DateTimeOffset UtcNow { get; }
    }

    public interface ILicenseStorage
    {
        LicenseStorageResult Load(string machineHash);
        void Save(LicenseRecord record, string machineHash);
        void Delete();
    }
}
