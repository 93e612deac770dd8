/*
 * Wraps two Win32 file checks behind managed methods. PathHelper decides whether an existing path
 * is a symbolic link or mount point by reading the reparse tag that FindFirstFileEx returns, and
 * turns a failed lookup into an IOException. FileHelper decides whether a signed binary is
 * accepted: it reads the signer certificate, asks WinVerifyTrust to verify the file's signature
 * with no UI, and only then compares the certificate hash with Constants.ValidCertificateHashes.
 * Neither class keeps state between calls.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Utilities;

namespace Utilities
{
    public class PathHelper
    {
        /// <summary>
        /// Binds to the Unicode form of FindFirstFileEx; SetLastError lets the failure branch read
        /// the Win32 error once the returned handle is invalid.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll",
            EntryPoint = "FindFirstFileEx",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        static extern IntPtr FindFirstFileEx(
            string lpFileName,
            FINDEX_INFO_LEVELS fInfoLevelId,
            out WIN32_FIND_DATA lpFindFileData,
            FINDEX_SEARCH_OPS fSearchOp,
            IntPtr lpSearchFilter,
            int dwAdditionalFlags);

        /// <summary>
        /// Field order and the fixed 260 and 14 character name buffers must match the native find
        /// record, or marshaling fills the fields from the wrong offsets.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            // If the file attribute is a reparse point, 
            //   this contains the reparse point tag.
            public uint dwReserved0;
            public uint dwReserved1;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// FindExInfoBasic leaves the short alternate name unfilled, which makes the lookup
        /// cheaper; IsSymbolicLink requests it only on OS major version 6 or higher.
        /// </summary>
        public enum FINDEX_INFO_LEVELS : int
        {
            FindExInfoStandard = 0,
            FindExInfoBasic = 1,
            FindExInfoMaxInfoLevel = 2,
        }

        /// <summary>
        /// Tag values compared with dwReserved0; IsSymbolicLink accepts only the SYMLINK and
        /// MOUNT_POINT tags.
        /// </summary>
        public enum ReparseTagType : UInt32
        {
            IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003,
            IO_REPARSE_TAG_HSM = 0xC0000004,
            IO_REPARSE_TAG_SIS = 0x80000007,
            IO_REPARSE_TAG_DFS = 0x8000000A,
            IO_REPARSE_TAG_SYMLINK = 0xA000000C,
            IO_REPARSE_TAG_DFSR = 0x80000012
        }

        public enum FINDEX_SEARCH_OPS : int
        {
            FindExSearchNameMatch = 0,
            FindExSearchLimitToDirectories = 1,
            FindExSearchLimitToDevices = 2,
            FindExSearchMaxSearchOp = 3
        }

        /// <summary>
        /// Passed as dwAdditionalFlags to request larger search buffers, and only together with
        /// FindExInfoBasic.
        /// </summary>
        public const int FIND_FIRST_EX_LARGE_FETCH = 2;
        /// <summary>
        /// Compared with the handle widened to 64 bits, so a -1 handle matches in both 32-bit and
        /// 64-bit processes.
        /// </summary>
        public const long INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Releases the search handle; it is called only on the success path, because an invalid
        /// handle has nothing to close.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        static extern bool FindClose(IntPtr hFindFile);


        // Check for symbolic link.
        // Could also be other reparse points, such as dedupe or app exec links
        public bool IsSymbolicLink(FileSystemInfo fileInfo)
        {
            // Stays false for a missing path or one without the reparse-point attribute, so those
            // cases return without any native call.
            bool ret = false;
            if (fileInfo.Exists && fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                FINDEX_INFO_LEVELS findInfoLevel =
                   FINDEX_INFO_LEVELS.FindExInfoStandard;
                int additionalFlags = 0;
                // On major version 6 or higher, requests the basic info level with large fetch;
                // lower versions keep the standard level and no flags.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    findInfoLevel = FINDEX_INFO_LEVELS.FindExInfoBasic;
                    additionalFlags = FIND_FIRST_EX_LARGE_FETCH;
                }
                WIN32_FIND_DATA findData;
                // Searching by name match on the exact full path returns the entry for that path
                // itself, so findData carries its own reparse tag in dwReserved0.
                IntPtr findHandle = FindFirstFileEx(fileInfo.FullName,
                    findInfoLevel,
                    out findData,
                    FINDEX_SEARCH_OPS.FindExSearchNameMatch,
                    IntPtr.Zero,
                    additionalFlags);
                if (findHandle.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    if (fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        //Only consider symbolic link and mount point As these only point to other files.  E.g. app exec link and Dedup actually have their own store.
                        switch (findData.dwReserved0)
                        {
                            // For example, a tag of 0xA000000C or 0xA0000003 sets ret to true; any
                            // other tag falls to default and leaves it false.
                            case (uint)ReparseTagType.IO_REPARSE_TAG_SYMLINK:
                            case (uint)ReparseTagType.IO_REPARSE_TAG_MOUNT_POINT:
                                ret = true;
                                break;
                            default:
                                break;
                        }
                    }
                    FindClose(findHandle);
                }
                else
                {
                    // Reads the error left by the failed FindFirstFileEx as an HRESULT, so no
                    // other native call may run between the two.
                    int error = System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error();
                    string message = "Unable to check file attributes for potential symbolic link " + fileInfo.FullName;
                    // The low 16 bits hold the Win32 code. For example, code 5 becomes 0x80070005,
                    // whose low word is 5, so the inner exception is built from it; a zero low
                    // word has no specific error and only the message is thrown.
                    if ((error & (0x0000FFFF)) != 0)
                    {
                        // Convert the HRESULT to a friendly COM exception 
                        throw new System.IO.IOException(message, System.Runtime.InteropServices.Marshal.GetExceptionForHR(error));

                    }
                    else
                    {
                        // Fall back to a generic IOException
                        throw new System.IO.IOException(message);
                    }
                }
            }

            return ret;

        }
    }

    public class FileHelper
    {
        /// <summary>
        /// Action GUID that selects the generic Authenticode verification policy.
        /// </summary>
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        /// <summary>
        /// WTD_UI_NONE suppresses any trust dialog; WTD_CHOICE_FILE tells WinVerifyTrust that pFile
        /// points to a WINTRUST_FILE_INFO.
        /// </summary>
        const uint WTD_UI_NONE = 2;
        const uint WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Unicode layout makes pcwszFilePath marshal as a wide-string pointer; cbStruct must hold
        /// the structure size, which is set from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must match the native structure; the fields left at zero mean no revocation
        /// checks, no state action and no provider flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns zero when the file's signature verifies under the given action; any non-zero
        /// value is treated as a failure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when the file's signature verifies and its signer certificate's SHA-1
        /// thumbprint equals a listed entry; a file with no certificate throws from the constructor.
        /// </summary>
        public static bool IsTorritixTrustedBinary(string filePath)
        {
            //Confirm executable is trusted.
            try
            {
                // The catch only rethrows, so an exception here or in any later step reaches the
                // caller unchanged.
                X509Certificate2 cert = new X509Certificate2(filePath);
                byte[] certHash = cert.GetCertHash();

                // The certificate alone proves nothing: it is the same in an altered file or copied
                // into another one, so the signature over the file must verify too.
                var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
                // The file info is copied to unmanaged memory because WINTRUST_DATA holds it by
                // pointer; StructureToPtr also makes a native copy of the path string, which
                // DestroyStructure frees before FreeHGlobal releases the block.
                IntPtr pFile = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var trustData = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = pFile };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // A zero hwnd means no parent window; trustData is passed by ref so the native
                // side reads the marshaled struct.
                int trust = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
                // Returning here before the hash list is checked means a listed certificate inside
                // a file that fails verification is still rejected.
                if (trust != 0)
                    return false;

                // Compares the 20-byte SHA-1 hash byte by byte with each allowed entry; the first
                // match accepts the file, and an empty list rejects every file.
                foreach (var ValidCertificateHash in Constants.ValidCertificateHashes)
                {
                    if (ValidCertificateHash.SequenceEqual(certHash))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
