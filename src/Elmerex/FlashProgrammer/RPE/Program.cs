/*
 * Command-line tool that encrypts an input file into an output file or, with -decrypt, decrypts
 * one, using a password. Main builds the parser, parses the arguments and either prints usage or
 * calls Run. Run checks the password, resolves the input and output paths, prepares the output
 * location and calls the matching RfpFile method. Each step runs only while the result is still
 * OK. ShowResult turns the final ApiErrorCode into a console message and a success flag, which
 * Main maps to exit code 0 or 1.
 */
using Elmerex.FlashProgrammer.Api;
using Elmerex.FlashProgrammer.Common;
using Elmerex.FlashProgrammer.Common.CommandLine;
using System;
using System.IO;
using System.Linq;

namespace Elmerex.FlashProgrammer.RPE
{
    internal class Program
    {
        /// <summary>
        /// Option keys used both to register the options and to read them back in Run, so
        /// registration and lookup always use the same strings.
        /// </summary>
        private static readonly string optDecrypt = "decrypt";
        private static readonly string optPassword = "password";
        private static readonly string optOutput = "output";
        private static readonly string optNoOverwrite = "nooverwrite";

        internal static void Main(string[] args)
        {
            // Set before the parser is built or any RfpFile call is made.
            Application.SetDllFindPath("PackageFiles");

            CommandLineParser cmd = InitializeCommandLine();
            cmd.ShowTitle();
            Console.WriteLine("");

            // Any exception from parsing or from Run ends up in the catch below, so such failures
            // print usage and exit with code 1 rather than an error message.
            try
            {
                cmd.Parse(args);

                if (cmd.SpecifiedHelpOption())
                {
                    cmd.ShowUsage();
                    Environment.ExitCode = 0;
                }
                else
                {
                    // Run returns the flag from ShowResult: true gives exit code 0, false gives 1.
                    Environment.ExitCode = Run(cmd) ? 0 : 1;
                }
            }
            catch (Exception)
            {
                cmd.ShowUsage();
                Environment.ExitCode = 1;
            }
        }

        internal static CommandLineParser InitializeCommandLine()
        {
            CommandLineParser cmd = new CommandLineParser("");
            cmd.Title = "Elmerex Flash Programmer Encryption Tool";
            cmd.Version = "V1.01";

            cmd.AddHelpOptions("?", "h", "help");

            // Command Line Setter
            var root = cmd.MainCategory;
            // The option with an empty name is the positional input file; Run reads it back with
            // the key "".
            root.Add("")
                .Param("<file>", "The input file")
                .NoOverwrite()
                .GlobalHelp()
                .Required();
            root.Add(optPassword, "The file password (enclosed in double-quotes)")
                .Param("<password>")
                .Required();
            root.Add(optDecrypt, "Decrypt the input file");
            root.Add(optOutput, "Output file or directory (default: input file directory)")
                .Param("<file>");
            root.Add(optNoOverwrite, "Disable file overwriting");

            // Add usage examples to error print
            cmd.AddExample("\"out.hex\" -password \"0123456789\"");
            cmd.AddExample("\"out.hex\" -password \"0123456789\" -output \"out.rpe\"");
            cmd.AddExample("\"out.rpe\" -decrypt -password \"0123456789\" -output \"D:\\outputdir\\\"");

            return cmd;
        }

        internal static ApiErrorCode PrepareOutputFile(string outputFileName, bool isOverwrite)
        {
            // The existence check applies only when overwriting is disabled. When overwriting is
            // allowed, an existing file is left for the RfpFile call, which then receives the
            // AfefRpeOverwrite flag.
            if (!isOverwrite && File.Exists(outputFileName))
            {
                return ApiErrorCode.ErrOutputFileExists;
            }

            FilePath.CreateFileDirectory(outputFileName);
            return ApiErrorCode.OK;
        }

        internal static bool Run(CommandLineParser cmd)
        {
            string inputFileName = cmd.ReadSingleOptionParameterOrDefault("", "");
            string outputFileName = cmd.ReadSingleOptionParameterOrDefault(optOutput, "");
            string password = cmd.ReadSingleOptionParameterOrDefault(optPassword, "");
            bool isDecryption = cmd.SpecifiedOption(optDecrypt);
            // Overwriting is on by default and only -nooverwrite turns it off.
            bool isOverwrite = !cmd.SpecifiedOption(optNoOverwrite);

            // The password is checked before any path is resolved or any file is read.
            if (CheckPassword(password) == false)
            {
                Console.WriteLine("Error: Invalid password format");
                return false;
            }

            inputFileName = FilePath.GetFullPath(inputFileName);
            ApiErrorCode result = ApiErrorCode.OK;
            // The overwrite choice is passed on to the RfpFile calls as well as being checked in
            // PrepareOutputFile.
            FileFlags fileFlags = isOverwrite ? FileFlags.AfefRpeOverwrite : FileFlags.None;

            if (isDecryption)
            {
                string sFirmware = null;
                // Reads the Name entry of the File section from the input; that stored value is
                // passed to CreateOutputFileName for the decrypted output.
                result = RfpFile.ReadProfileString(inputFileName, "File", "Name", ref sFirmware);
                if (result == ApiErrorCode.ErrSignatureMismatch)
                {
                    // A signature mismatch is reported as ErrInvalidRpe, so ShowResult prints
                    // "Unsupported file type" instead of a fatal error.
                    result = ApiErrorCode.ErrInvalidRpe;
                }
                if (result == ApiErrorCode.OK)
                {
                    outputFileName = FilePath.CreateOutputFileName(inputFileName, outputFileName, sFirmware);
                    result = PrepareOutputFile(outputFileName, isOverwrite);
                }
                if (result == ApiErrorCode.OK)
                {
                    Console.WriteLine("Decrypt : " + DP(inputFileName) + " -> " + DP(outputFileName));
                    result = RfpFile.RFPHex_Decrypt(inputFileName, outputFileName, password, fileFlags);
                }
            }
            else
            {
                // For encryption, the name built from the input file and "rpe" takes the place of
                // the stored name used when decrypting.
                outputFileName = FilePath.CreateOutputFileName(inputFileName, outputFileName, FilePath.GetFileNameWithExt(inputFileName, "rpe"));
                result = PrepareOutputFile(outputFileName, isOverwrite);
                if (result == ApiErrorCode.OK)
                {
                    Console.WriteLine("Encrypt : " + DP(inputFileName) + " -> " + DP(outputFileName));
                    result = RfpFile.RFPHex_Encrypt(inputFileName, outputFileName, password, fileFlags);
                }
            }

            return ShowResult(result, inputFileName, outputFileName);
        }

        internal static bool ShowResult(ApiErrorCode result, string inFile, string outFile)
        {
            if (result == ApiErrorCode.OK)
            {
                Console.WriteLine("OK");
                return true;
            }

            // Read and open failures both name the input file. InconsistentInput and SecurityError
            // share the "Cannot decrypt" message. Any code not listed prints its enum name.
            switch (result)
            {
                case ApiErrorCode.CantReadFile:
                case ApiErrorCode.CantOpenFile:
                    Console.WriteLine("Error: Cannot open file " + DP(inFile));
                    break;
                case ApiErrorCode.ErrOutputFileExists:
                    Console.WriteLine("Error: File already exists " + DP(outFile));
                    break;
                case ApiErrorCode.ErrOutputFileSave:
                    Console.WriteLine("Error: Cannot save file " + DP(outFile));
                    break;
                case ApiErrorCode.ErrInvalidRpe:
                    Console.WriteLine("Error: Unsupported file type " + DP(inFile));
                    break;
                case ApiErrorCode.InconsistentInput:
                case ApiErrorCode.SecurityError:
                    Console.WriteLine("Error: Cannot decrypt file " + DP(inFile));
                    break;
                case ApiErrorCode.ErrOutOfMemory:
                    Console.WriteLine("Error: Not enough memory");
                    break;
                default:
                    Console.WriteLine("Error: Fatal " + result.ToString());
                    break;
            }
            return false;
        }

        internal static bool CheckPassword(string password)
        {
            // Length must be 1 to 64 characters; Count() here counts characters, the same as
            // Length.
            if (1 > password.Count() || password.Count() > 64)
            {
                return false;
            }
            // Only ASCII letters, digits and these symbols pass. For example, "0123456789" is
            // accepted, while "pass word" fails at the space. Commas, quotes, backslash, tilde,
            // backtick and non-ASCII letters such as 'é' are also rejected.
            const string sSpecial = "!@#$%^&*()_-+=[]{};:<>|./?";
            foreach (char c in password)
            {
                if ('a' <= c && c <= 'z') continue;
                if ('A' <= c && c <= 'Z') continue;
                if ('0' <= c && c <= '9') continue;
                if (sSpecial.Contains(c)) continue;
                return false;
            }
            return true;
        }

        internal static string DP(string filename)
        {
            // An empty name is returned as is, so messages never show an empty pair of quotes;
            // DP("a.hex") gives "a.hex" in double quotes.
            if (filename == "")
            {
                return filename;
            }
            return '"' + filename + '"';
        }
    }
}
