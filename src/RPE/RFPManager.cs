/*
 * Wraps the native RFP library and the file checks around it. SetDllFindPath and CheckDLL prepare
 * and confirm the library location before any native call. The encrypt and decrypt wrappers pass
 * the strings and flags through and cast the returned code to ErrorCode. GetBaseFileName_RPE reads
 * the original file name stored inside an encrypted file as an INI-style entry.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace RPE
{
    class RFPManager
    {
        internal static void SetDllFindPath(string dir)
        {
            // Appends the PackageFiles folder next to the executable to this process's PATH, which
            // Windows searches when loading the library. Example: "C:\a;" becomes "C:\a;<exe
            // dir>\PackageFiles;"; trailing separators are trimmed first so that no empty entry
            // appears.
            string fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), dir);

            // https://msdn.microsoft.com/library/windows/desktop/ms684269.aspx
            string paths = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            paths = paths.TrimEnd(Path.PathSeparator);
            paths = $"{paths}{Path.PathSeparator}{fullPath}{Path.PathSeparator}";
            Environment.SetEnvironmentVariable("PATH", paths);
        }

        internal static bool CheckDLL()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllPath1 = Path.Combine(assemblyDir, "RFP.dll");
            string dllPath2 = Path.Combine(assemblyDir, "PackageFiles/RFP.dll");

            // Only checks that the file exists in either place and does not load it, so loading
            // can still fail at the first native call.
            if (!File.Exists(dllPath1) && !File.Exists(dllPath2))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Native results are cast straight to this type, so a code that is not listed keeps its
        /// numeric value.
        /// </summary>
        internal enum ErrorCode : uint
        {
            /* General Error Code */
            OK = (0u),
            OUTOFMEMORY = (0xEE000001),
            FATAL = (0xEEFF009F),

            /* Library Interface Error */
            INVALID_ARG = (0xE2000001),
            INVALID_HANDLE = (0xE2000002),
            INVALID_SIZE = (0xE2000004),
            UNSUPPORTED_FUNCTION = (0xE2000105),

            /* File Access Error */
            FILE_NOT_FOUND = (0xE3000002),
            CANNOT_OPEN = (0xE3000004),
            FILE_ALREADY_EXISTS = (0xE3000005),
            CANNOT_SAVE = (0xE3000006),
            UNSUPPORTED_FILE = (0xE3000007),
            BAD_FILE = (0xE3000008),
            INVALID_PASSWORD = (0xE3000009),
        }

        [Flags]
        internal enum Flags : uint
        {
            None = 0,
            Overwrite = 0x200,
        }

        /// <summary>
        /// ANSI marshalling converts the paths and the password to the system code page before each
        /// call.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("RFP", CharSet = CharSet.Ansi)]
            internal static extern uint RFPHex_Encrypt(string filename, string outname, string password, uint flag);

            [DllImport("RFP", CharSet = CharSet.Ansi)]
            internal static extern uint RFPHex_Decrypt(string filename, string outname, string password, uint flag);

            [DllImport("Kernel32.dll")]
            public static extern uint GetPrivateProfileString(
                string lpAppName,
                string lpKeyName,
                string lpDefault,
                StringBuilder lpReturnedString,
                uint nSize,
                string lpFileName);
        }

        internal virtual ErrorCode RFPHex_Encrypt(string filename, string outname, string password, Flags flag)
        {
            return (ErrorCode)NativeMethods.RFPHex_Encrypt(filename, outname, password, (uint)flag);
        }
        internal virtual ErrorCode RFPHex_Decrypt(string filename, string outname, string password, Flags flag)
        {
            return (ErrorCode)NativeMethods.RFPHex_Decrypt(filename, outname, password, (uint)flag);
        }

        internal static ErrorCode GetBaseFileName_RPE(string fileName, out string storedFileName)
        {
            storedFileName = "";

            // Check file existance
            if (!File.Exists(fileName))
            {
                return ErrorCode.FILE_NOT_FOUND;
            }

            // Check access
            try
            {
                // Opening and closing at once only tests read access; any exception becomes
                // CANNOT_OPEN.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                }
            }
            catch
            {
                return ErrorCode.CANNOT_OPEN;
            }

            StringBuilder sb = new StringBuilder(2048);
            // Reads the Name key of the [File] section into a buffer of 2048 characters,
            // defaulting to empty, so a file without that entry ends as UNSUPPORTED_FILE.
            NativeMethods.GetPrivateProfileString("File", "Name", "", sb, (uint)sb.Capacity, fileName);
            storedFileName = StoredNameOnly(sb.ToString());

            if (storedFileName == "")
            {
                return ErrorCode.UNSUPPORTED_FILE;
            }

            return ErrorCode.OK;
        }

        /// <summary>
        /// Strips directories so that the output lands in the chosen folder: "..\sub\x.hex" becomes
        /// "x.hex". A name that makes Path.GetFileName throw ArgumentException, and "." or "..",
        /// becomes empty and is reported as unsupported.
        /// </summary>
        private static string StoredNameOnly(string storedName)
        {
            // Keep only the file name part of the stored name
            string name;
            try
            {
                name = Path.GetFileName(storedName) ?? "";
            }
            catch (ArgumentException)
            {
                return "";
            }

            if (name == "." || name == "..")
            {
                return "";
            }
            return name;
        }
    }
}
