/*
 * Returns the serial number of the volume holding the Windows system directory, using Kernel32's
 * GetVolumeInformation, as a decimal string. A failed call or any exception, such as Kernel32 not
 * being available, yields null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;

namespace SolviVan.OAuthClientLibrary
{
    public class Utilities
    {
        [DllImport("Kernel32.dll",
        CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
        string RootPathName,
        StringBuilder VolumeNameBuffer,
        int VolumeNameSize,
        out uint VolumeSerialNumber,
        out uint MaximumComponentLength,
        out FileSystemFeature FileSystemFlags,
        StringBuilder FileSystemNameBuffer,
        int FileSystemNameSize);

        [Flags]
        private enum FileSystemFeature : uint
        {
            CaseSensitiveSearch = 0x00000001,
            CasePreservedNames = 0x00000002,
            UnicodeOnDisk = 0x00000004,
            PersistentACLS = 0x00000008,
            FileCompression = 0x00000010,
            VolumeQuotas = 0x00000020,
            SupportsSparseFiles = 0x00000040,
            SupportsReparsePoints = 0x00000080,
            VolumeIsCompressed = 0x00008000,
            SupportsObjectIDs = 0x00010000,
            SupportsEncryption = 0x00020000,
            NamedStreams = 0x00040000,
            ReadOnlyVolume = 0x00080000,
            SequentialWriteOnce = 0x00100000,
            SupportsTransactions = 0x00200000,
        }

        public static string GetUniqueIdentifier()
        {
            try
            {
                // Gives the volume root, for example "C:\" for a system directory under C:.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint serialNum, maxCompLen;
                FileSystemFeature flags;
                // Null buffers with zero sizes ask only for the numeric outputs, not the volume or
                // file-system names.
                if (GetVolumeInformation(
                       root, null, 0,
                       out serialNum, out maxCompLen, out flags, null, 0))
                {
                    // Formats the unsigned serial in decimal, so a value of 305419896 gives
                    // "305419896".
                    return serialNum.ToString();
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
