/*
 * Keeps one bridge driver instance's settings in a registry key named after the instance, such as
 * ROOT#SMARTCARDREADER#0007, under the Devices configuration key, and every access goes through
 * the 64-bit registry view. Create builds a writable object and saves it at once, Load reads a key
 * back into a read-only object, Save writes the fields as named values, and Remove deletes the
 * key. Prepare creates the parent key, which Save needs. Equality and the hash code come from an
 * MD5 digest of the key name, driver ID, reader name, slot count and slot names.
 */
using Microsoft.Win32;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public class DriverParameters
    {
        static private Logger logger = new Logger(typeof(DriverParameters).FullName);

        /// <summary>
        /// Path relative to HKLM; it is set only by Load and Create.
        /// </summary>
        public string RegistryKeyName { get; private set; }
        public int InstanceNumber { get; private set; }

        /// <summary>
        /// Filled from the device install result and stored in the DriverId value.
        /// </summary>
        public string DriverId;

        public string ReaderName;
        /// <summary>
        /// Save recomputes this from SlotNames whenever SlotNames is set; Load uses it to decide
        /// how many SlotNameN values to read.
        /// </summary>
        public int SlotCount;
        public string[] SlotNames;
        public bool Dynamic;

        internal string Hash
        {
            get
            {
                // Dynamic and InstanceNumber are not part of the digest, though the instance
                // number still appears in the key name. SlotNames must be non-null here, and
                // objects from Load always have it set.
                return MD5.HashToHex(string.Format("{0};{1};{2};{3};{4}", RegistryKeyName, DriverId, ReaderName, SlotCount, string.Join(",", SlotNames)), null);
            }
        }

        public override bool Equals(object obj)
        {
            // Compares digests, so equality covers exactly the fields in Hash, and GetHashCode
            // uses the same digest so the two stay consistent.
            return (obj is DriverParameters) && ((DriverParameters)obj).Hash == Hash;
        }

        public string[] ReaderNames
        {
            get
            {
                List<String> rdrNames = new List<String>();
                foreach (string name in SlotNames)
                {
                    // One PC/SC name per slot: reader "VN" with slots A and B gives "VN A" and "VN
                    // B".
                    rdrNames.Add(string.Format("{0} {1}", ReaderName, name));
                }
                return rdrNames.ToArray();
            }
        }

        public string ReaderDescription
        {
            get
            {
                // No slots give just "VN", one slot gives "VN A", and several give "VN (A, B)".
                if (SlotNames == null || SlotNames.Length == 0)
                    return ReaderName;
                else if (SlotNames.Length == 1)
                    return string.Format("{0} {1}", ReaderName, SlotNames[0]);
                else
                    return string.Format("{0} ({1})", ReaderName, string.Join(", ", SlotNames));
            }
        }

        /// <summary>
        /// Only Create sets this, so calling Save on an object from Load throws.
        /// </summary>
        private bool isWritable = false;

        public bool Save()
        {
            if (!isWritable)
                throw new Exception("DriverParameters object is not writable");

            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                logger.debug("Opening {0} with full access", Path.GetDirectoryName(RegistryKeyName));
                // Path.GetDirectoryName and GetFileName split the registry path at its last
                // backslash into parent and leaf. The parent must already exist; otherwise
                // OpenSubKey returns null, and the resulting exception lands in the catch as a
                // false return.
                RegistryKey rk2 = rk.OpenSubKey(Path.GetDirectoryName(RegistryKeyName), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);

                logger.debug("Creating {0} with open access", Path.GetFileName(RegistryKeyName));
                // CreateSubKey also opens an existing key, so a second Save updates the same
                // values in place.
                RegistryKey rk3 = rk2.CreateSubKey(Path.GetFileName(RegistryKeyName), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryApi.FreeRegistrySecurityAccessRule());

                logger.debug("Saving driver parameters in registry");
                // A null reader name or driver ID leaves any stored value as it was instead of
                // clearing it.
                if (ReaderName != null)
                    rk3.SetValue("DeviceName", ReaderName, RegistryValueKind.String);

                if (SlotNames != null)
                {
                    // Values are numbered from zero as SlotName0, SlotName1 and so on, and
                    // SlotCount becomes the number written. Extra SlotNameN values left by an
                    // earlier, longer save remain, but Load reads only the first SlotCount of
                    // them.
                    int i = 0;
                    foreach (string name in SlotNames)
                    {
                        string valueName = string.Format("SlotName{0}", i);
                        rk3.SetValue(valueName, name, RegistryValueKind.String);
                        i++;
                    }
                    SlotCount = i;
                }
                rk3.SetValue("SlotCount", SlotCount, RegistryValueKind.DWord);

                if (DriverId != null)
                    rk3.SetValue("DriverId", DriverId, RegistryValueKind.String);

                rk3.SetValue("Dynamic", Dynamic ? 1 : 0, RegistryValueKind.DWord);
                // Stored as a four-digit string, so 7 becomes "0007"; Load turns it back into 7
                // with Convert.ToInt32.
                rk3.SetValue("Instance", string.Format("{0:0000}", InstanceNumber), RegistryValueKind.String);

                rk3.Close();
                rk2.Close();
                rk.Close();

                return true;
            }
            catch (Exception ex)
            {
                // Any registry or access error is logged and reported as false, and the key may be
                // left partly written.
                Logger.Error("Exception {0} while writing the driver parameters", ex.Message);
                return false;
            }
        }

        public static DriverParameters Load(int InstanceNumber)
        {
            // Load(int) and LoadS resolve to the same path, so 7 and "ROOT#SMARTCARDREADER#0007"
            // load the same key.
            return Load(Path.Combine(DriverConstants.GetDriverConfigRegistryKey(), DriverConstants.GetDriverInstanceName(InstanceNumber)));
        }

        public static DriverParameters LoadS(string InstanceName)
        {
            return Load(Path.Combine(DriverConstants.GetDriverConfigRegistryKey(), InstanceName));
        }

        public static DriverParameters Load(string RegistryKeyName)
        {
            logger.trace("Loading driver parameters from registry {0}", RegistryKeyName);
            try
            {
                // Opened read-only; a missing key gives null rather than an empty object.
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadSubTree);
                if (rk == null)
                {
                    logger.info("Key {0} not found in registry", RegistryKeyName);
                    return null;
                }

                // isWritable stays false, so Save on this object throws.
                DriverParameters parameters = new DriverParameters();
                parameters.RegistryKeyName = RegistryKeyName;

                logger.trace("Reading registry {0}...", RegistryKeyName);

                // Absent values fall back to defaults: empty strings for text, 0 for numbers and
                // false for Dynamic.
                parameters.DriverId = (string)rk.GetValue("DriverId", "");
                logger.trace("\t\tDriverId={0}", parameters.DriverId);

                parameters.InstanceNumber = Convert.ToInt32(rk.GetValue("Instance", "0"));
                logger.trace("\t\tInstanceNumber={0}", parameters.InstanceNumber);

                parameters.ReaderName = (string)rk.GetValue("DeviceName", "");
                logger.trace("\t\tReaderName={0}", parameters.ReaderName);

                parameters.SlotCount = Convert.ToInt32(rk.GetValue("SlotCount", "0"));
                logger.trace("\t\tSlotCount={0}", parameters.SlotCount);

                // SlotNames always gets SlotCount entries, and each entry is an empty string when
                // its value is missing.
                parameters.SlotNames = new string[parameters.SlotCount];
                for (int i = 0; i < parameters.SlotCount; i++)
                {
                    string valueName = string.Format("SlotName{0}", i);
                    parameters.SlotNames[i] = (string)rk.GetValue(valueName, "");
                    logger.trace("\t\t{0}={1}", valueName, parameters.SlotNames[i]);
                }

                parameters.Dynamic = Convert.ToInt32(rk.GetValue("Dynamic", "0")) != 0;
                logger.trace("\t\tDynamic={0}", parameters.Dynamic);

                rk.Close();
                return parameters;
            }
            catch (Exception ex)
            {
                // Errors such as a non-numeric value also give null, the same result as a missing
                // key.
                Logger.Error("Exception {0} while reading the driver parameters", ex.Message);
                return null;
            }
        }

        public static DriverParameters Create(int InstanceNumber)
        {
            return Create(Path.Combine(DriverConstants.GetDriverConfigRegistryKey(), DriverConstants.GetDriverInstanceName(InstanceNumber)), InstanceNumber);
        }

        private static DriverParameters Create(string RegistryKeyName, int InstanceNumber)
        {
            logger.trace("Creating driver parameters under registry {0}", RegistryKeyName);
            DriverParameters parameters = new DriverParameters();
            parameters.RegistryKeyName = RegistryKeyName;
            parameters.InstanceNumber = InstanceNumber;
            // This is the only path that makes an object writable. The initial Save writes only
            // SlotCount 0, Dynamic 0 and Instance, because the other fields are still null.
            parameters.isWritable = true;

            // Returns null when this first write fails, which Install treats as a failure.
            if (!parameters.Save())
                return null;
            return parameters;
        }

        public static bool Remove(int InstanceNumber)
        {
            return Remove(Path.Combine(DriverConstants.GetDriverConfigRegistryKey(), DriverConstants.GetDriverInstanceName(InstanceNumber)));
        }

        public static bool RemoveS(string InstanceName)
        {
            return Remove(Path.Combine(DriverConstants.GetDriverConfigRegistryKey(), InstanceName));
        }

        public static bool Remove(string RegistryKeyName)
        {
            logger.trace("Erasing driver parameters from registry {0}", RegistryKeyName);
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Checking first avoids the exception DeleteSubKeyTree with true throws for a
                // missing key, so an absent key counts as removed.
                RegistryKey existing = rk.OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadSubTree);
                if (existing == null)
                    logger.trace("Key {0} does not exist", RegistryKeyName);
                else
                {
                    existing.Close();
                    rk.DeleteSubKeyTree(RegistryKeyName, true);
                }
                // Returns true both after a deletion and when there was nothing to delete.
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // Removed meanwhile by another process: a dynamic bridge whose driver goes (e.g.
                // by driver-cleanup) removes the parameters of its instance too.
                logger.trace("Key {0} has been removed meanwhile", RegistryKeyName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception {0} while erasing the driver parameters", ex.Message);
                return false;
            }
        }

        private static bool Prepare(string RegistryKeyName)
        {
            try
            {
                logger.debug("Opening {0} with read/write access", Path.GetDirectoryName(RegistryKeyName));
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Opens the key itself with full control if it exists; otherwise CreateSubKey
                // builds it, along with any missing intermediate keys, using the RegistryApi
                // access rule.
                RegistryKey rk2 = rk.OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (rk2 == null)
                {
                    logger.debug(@"HKLM\{0} does not exist, creating...", RegistryKeyName);
                    rk2 = rk.CreateSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None, RegistryApi.FreeRegistrySecurityAccessRule());
                    if (rk2 == null)
                    {
                        logger.error(@"Failed to create HKLM\{0}", RegistryKeyName);
                        return false;
                    }
                }
                // Flush asks for the key's changes to be written to disk before returning.
                rk2.Flush();
                rk2.Close();
                return true;
            }
            catch (Exception ex)
            {
                logger.error(@"Exception {0} while preparing the registry HKLM\{1}", ex.Message, RegistryKeyName);
                return false;
            }
        }

        public static bool Prepare()
        {
            // Only the Devices configuration key is prepared here; the runtime key from
            // DriverConstants is left alone.
            bool ret = true;
            if (!Prepare(DriverConstants.GetDriverConfigRegistryKey()))
                ret = false;
            return ret;
        }

        public override int GetHashCode()
        {
            // Hashes the digest string, which keeps it consistent with Equals.
            return Hash.GetHashCode();
        }
    }

}
