using System.IO;
using System.Linq;

namespace RPE
{
    static class Utility
    {
        internal static bool IsSeparatorChar(char c)
        {
            // DirectorySeparatorChar : '\' Windows, '/' Unix
            // AltDirectorySeparatorChar : '/' Windows, '/' Unix
            return (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// An empty path counts as a directory. A path that does not exist counts as a directory
        /// only when it ends in a separator. For example, "D:\out\" is a directory, but "D:\out" is
        /// taken as a file name.
        /// </summary>
        internal static bool PathIsDirectory(string filepath)
        {
            if (filepath == "")
            {
                // Path is empty
                return true;
            }

            if (Directory.Exists(filepath))
            {
                // Existing directory
                return true;
            }

            if (File.Exists(filepath))
            {
                // Existing file
                return false;
            }

            if (IsSeparatorChar(filepath.Last()))
            {
                // File does not exist. DirectorySeparatorChar is last
                return true;
            }

            // Unknown path
            return false;
        }

        internal static string GetFullPath(string filepath)
        {
            try
            {
                // Fetch a full path
                return Path.GetFullPath(filepath);
            }
            catch
            {
                // Return the path unchanged if it is not valid
                return filepath;
            }
        }

        /// <summary>
        /// An empty output goes next to the input. A directory output gets newFileName appended.
        /// Anything else is used as the file path itself.
        /// </summary>
        internal static string CreateOutputFileName(string inputFilePath, string outputFilePath, string newFileName)
        {
            // Prepare output file directory and name
            if (outputFilePath == "")
            {
                // Default output file path
                outputFilePath = Path.Combine(Path.GetDirectoryName(inputFilePath), newFileName);
            }
            else if (PathIsDirectory(outputFilePath))
            {
                // Join directory path and new file name
                outputFilePath = Path.Combine(outputFilePath, newFileName);
            }
            return Path.GetFullPath(outputFilePath);
        }

        /// <summary>
        /// Any failure is ignored here, so an unusable directory shows up only when the output is
        /// written.
        /// </summary>
        internal static void CreateFileDirectory(string filePath)
        {
            // Create directory if not found

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops the directory and replaces or adds the extension. For example, "C:\a\fw.hex" with
        /// "rpe" gives "fw.rpe".
        /// </summary>
        internal static string GetFileNameWithExt(string filePath, string extension)
        {
            return Path.ChangeExtension(Path.GetFileName(filePath), extension);
        }
    }
}
