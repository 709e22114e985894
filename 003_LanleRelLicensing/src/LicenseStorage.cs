using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace LanleRel.Licensing
{
    /// <summary>
    /// Keeps the license record as DataContract JSON in one file per Windows user, under local
    /// application data. DataContractJsonSerializer writes and reads its own date form, so the
    /// record's DateTimeOffset values round-trip.
    /// </summary>
    public sealed class LicenseStorage : ILicenseStorage
    {
        private readonly string filePath;

        public LicenseStorage()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanleRel",
                "license.json"))
        {
        }

        internal LicenseStorage(string filePath)
        {
            this.filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>
        /// The machine hash is checked by LicenseValidator.ValidateLocal against the record's own.
        /// </summary>
        public LicenseStorageResult Load(string machineHash)
        {
            if (!File.Exists(filePath))
            {
                return LicenseStorageResult.Missing();
            }

            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var record = Serializer().ReadObject(stream) as LicenseRecord;
                    return record == null ? LicenseStorageResult.Corrupt() : LicenseStorageResult.Success(record);
                }
            }
            catch (Exception)
            {
                // Any file that cannot be read back as a record counts as corrupt.
                return LicenseStorageResult.Corrupt();
            }
        }

        public void Save(LicenseRecord record, string machineHash)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var stream = File.Create(filePath))
            {
                Serializer().WriteObject(stream, record);
            }
        }

        public void Delete()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(LicenseRecord));
        }
    }
}
