/*
 * Builds a hardware-bound machine identity on Windows from four sources: the registry MachineGuid,
 * the WMI system UUID, the baseboard serial and the system volume serial. Each raw value is
 * normalized and placeholder values are dropped. Each remaining value is hashed with its own
 * label, and the four component hashes are then hashed together into a composite. A failed read
 * only yields an empty component, and GetCurrent throws only when all four are empty.
 * MachineFingerprintInfo carries the hashes and derives short display and instance names from the
 * composite.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace LanleRel.Licensing
{
    public sealed class MachineFingerprint : IMachineFingerprintProvider
    {
        public MachineFingerprintInfo GetCurrent()
        {
            // Each reader returns an empty string on failure, so one unavailable source does not
            // stop the others.
            string machineGuid = Normalize(ReadMachineGuid());
            string systemUuid = Normalize(ReadWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
            string baseboard = Normalize(ReadWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
            string systemDisk = Normalize(ReadSystemDiskSerial());

            // Throws only when every source is empty; with at least one value the fingerprint is
            // still produced.
            if (string.IsNullOrEmpty(machineGuid) &&
                string.IsNullOrEmpty(systemUuid) &&
                string.IsNullOrEmpty(baseboard) &&
                string.IsNullOrEmpty(systemDisk))
            {
                throw new InvalidOperationException("Windows hardware identifiers are unavailable.");
            }

            // Missing components stay empty rather than being hashed, so their slot in the
            // composite below is blank.
            string machineGuidHash = ComponentHash("MACHINEGUID", machineGuid);
            string systemUuidHash = ComponentHash("SYSTEMUUID", systemUuid);
            string baseboardHash = ComponentHash("BASEBOARD", baseboard);
            string diskHash = ComponentHash("SYSTEMDISK", systemDisk);

            // The composite hashes the component hashes, not raw values, and keeps empty slots. A
            // component that appears or disappears therefore changes the composite even if the
            // others are unchanged.
            var composite = Hash(
                "WELRINEX-V1|" +
                machineGuidHash + "|" +
                systemUuidHash + "|" +
                baseboardHash + "|" +
                diskHash);

            return new MachineFingerprintInfo(
                machineGuidHash,
                systemUuidHash,
                baseboardHash,
                diskHash,
                composite);
        }

        private static readonly UIntPtr HkeyLocalMachine = new UIntPtr(0x80000002u);
        private const int KeyQueryValue = 0x0001;
        /// <summary>
        /// Combined with KeyQueryValue to open the key for reading in the 64-bit registry view, so
        /// a 32-bit process reads the same value as a 64-bit one.
        /// </summary>
        private const int KeyWow6464Key = 0x0100;
        private const uint RegSz = 1;

        [System.Runtime.InteropServices.DllImport(
            "advapi32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = false)]
        private static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            uint options,
            int desiredAccess,
            out IntPtr result);

        [System.Runtime.InteropServices.DllImport(
            "advapi32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = false)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            string valueName,
            IntPtr reserved,
            out uint type,
            byte[] data,
            ref uint dataSize);

        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Reads the MachineGuid string with a two-call pattern: first ask for the size, then fetch
        /// into a buffer of that size.
        /// </summary>
        private static string ReadMachineGuid()
        {
            IntPtr key = IntPtr.Zero;
            try
            {
                int status = RegOpenKeyEx(
                    HkeyLocalMachine,
                    @"SOFTWARE\Microsoft\Cryptography",
                    0,
                    KeyQueryValue | KeyWow6464Key,
                    out key);

                if (status != 0)
                {
                    return string.Empty;
                }

                uint type;
                uint size = 0;
                // The sizing call passes a null buffer. A non-string type, or a size under 2 bytes
                // (not even one UTF-16 character), counts as absent.
                if (RegQueryValueEx(key, "MachineGuid", IntPtr.Zero, out type, null, ref size) != 0 ||
                    type != RegSz || size < 2)
                {
                    return string.Empty;
                }

                var data = new byte[checked((int)size)];
                if (RegQueryValueEx(key, "MachineGuid", IntPtr.Zero, out type, data, ref size) != 0)
                {
                    return string.Empty;
                }

                // The data is UTF-16, and size is updated by the second call. The trailing null
                // terminator is removed.
                return Encoding.Unicode.GetString(data, 0, checked((int)size)).TrimEnd('\0');
            }
            catch (Exception)
            {
                // Any failure, including overflow in the checked casts, gives an empty component.
                return string.Empty;
            }
            finally
            {
                // The key is closed only if it was opened, whichever path returned.
                if (key != IntPtr.Zero)
                {
                    RegCloseKey(key);
                }
            }
        }

        /// <summary>
        /// Example: a system directory of C:\Windows\system32 gives root C:\ and device ID C:,
        /// which is then matched against Win32_LogicalDisk.
        /// </summary>
        private static string ReadSystemDiskSerial()
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            string deviceId = root.TrimEnd('\\');
            // Escapes backslashes and single quotes so the device ID is a valid WQL string
            // literal.
            string escapedDeviceId = deviceId.Replace("\\", "\\\\").Replace("'", "\\'");
            return ReadWmiValue(
                "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='" + escapedDeviceId + "'",
                "VolumeSerialNumber");
        }

        /// <summary>
        /// Returns the first non-null value of the property across the query results as an
        /// invariant-culture string. Returns empty if there is none or the query fails.
        /// </summary>
        private static string ReadWmiValue(string query, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        using (result)
                        {
                            object value = result[propertyName];
                            if (value != null)
                            {
                                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Some Windows installations restrict one WMI source. Other sources
                // can still provide a stable binding.
            }

            return string.Empty;
        }

        /// <summary>
        /// Produces a comparable token: trimmed, upper-cased with the invariant culture, and
        /// stripped to letters and digits. Example: " To be filled by O.E.M. " becomes
        /// TOBEFILLEDBYOEM, which is then rejected below.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            string trimmed = value.Trim().ToUpperInvariant();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }

            string result = builder.ToString();
            // Known placeholder serials count as no value, and so do all-zero values such as
            // 0000-0000 (filtered to 00000000). Input with no letters or digits also ends here as
            // empty.
            if (result == "UNKNOWN" || result == "DEFAULTSTRING" || result == "TOBEFILLEDBYOEM" ||
                result.Trim('0').Length == 0)
            {
                return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// The label makes equal raw values from different sources hash differently; empty values
        /// stay empty instead of being hashed.
        /// </summary>
        private static string ComponentHash(string label, string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Hash("WELRINEX|" + label + "|" + value);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, returned as 64 upper-case hex characters with the dashes
        /// removed.
        /// </summary>
        internal static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>
    /// Immutable holder for the four component hashes and the composite produced by GetCurrent.
    /// </summary>
    public sealed class MachineFingerprintInfo
    {
        public MachineFingerprintInfo(
            string machineGuidHash,
            string systemUuidHash,
            string baseboardHash,
            string diskHash,
            string compositeHash)
        {
            MachineGuidHash = machineGuidHash;
            SystemUuidHash = systemUuidHash;
            BaseboardHash = baseboardHash;
            DiskHash = diskHash;
            CompositeHash = compositeHash;
        }

        public string MachineGuidHash { get; }
        public string SystemUuidHash { get; }
        public string BaseboardHash { get; }
        public string DiskHash { get; }
        public string CompositeHash { get; }

        /// <summary>
        /// Requires CompositeHash to be at least 8 characters, which a 64-character value from Hash
        /// satisfies. Example: a composite starting 1A2B3C4D gives PC-1A2B-3C4D.
        /// </summary>
        public string DisplayId
        {
            get { return "PC-" + CompositeHash.Substring(0, 4) + "-" + CompositeHash.Substring(4, 4); }
        }

        /// <summary>
        /// Uses the same first 8 characters of the composite as DisplayId, after a fixed prefix.
        /// </summary>
        public string InstanceName
        {
            get { return "welriNex-PC-" + CompositeHash.Substring(0, 8); }
        }
    }
}
