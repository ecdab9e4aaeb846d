/*
 * Command-line entry point that encrypts or decrypts a file through the native RFP library. Main
 * makes the library findable, builds the option table and parses the arguments, then either prints
 * usage or calls Run, turning the outcome into the process exit code. Run reads the parsed values,
 * validates the password, works out the output path and checks overwriting. It then calls the
 * shared RFPFunction instance and maps any returned error code to one console message.
 */
using System;
using System.Linq;

namespace RPE
{
    class Program
    {
        // Settings
        static readonly string optDecrypt = "decrypt";
        static readonly string optPassword = "password";
        static readonly string optOutput = "output";
        static readonly string optNoOverwrite = "nooverwrite";

        /// <summary>
        /// Run calls the library through this instance; because its encrypt and decrypt methods are
        /// virtual, assigning a subclass here changes what Run invokes.
        /// </summary>
        internal static RFPManager RFPFunction = new RFPManager();

        internal static void Main(string[] args)
        {
            // Prepare RFP dll find path
            RFPManager.SetDllFindPath("PackageFiles");
            // The PATH change comes first so that the library can be found when the first native
            // call loads it; the check only looks for the file in the two expected places.
            if (!RFPManager.CheckDLL())
            {
                Console.WriteLine("Error: RFP.dll file is missing.");
                Environment.ExitCode = 1;
                return;
            }

            // Prepare command line
            var cmd = InitializeCommandLine();

            // Show title
            cmd.ShowTitle();

            // Analyze input
            if (!cmd.Parse(args))
            {
                // Error in command line
                cmd.ShowUsage();
                Environment.ExitCode = 1;
                return;
            }

            // Display help
            if (cmd.HasHelpOption())
            {
                // Checked again because Parse returns true for help options before validating
                // anything else, so help must be handled before Run reads parameters that may be
                // empty.
                cmd.ShowUsage();
                Environment.ExitCode = 0;
                return;
            }

            Environment.ExitCode = (Run(cmd)) ? (0) : (1);
        }

        internal static CommandLine InitializeCommandLine()
        {
            // Each option must be added before its parameters; the unnamed option added first
            // collects the positional input file.
            var cmd = new CommandLine("RPE");

            // General
            cmd.Title = "Elmerex Programmer Encryption Tool";
            cmd.Version = "V1.00";

            // > RPEenc "" /Password "XXX" /Output ""
            cmd.AddOption("");
            cmd.AddOptionParam("", "file", "The input file");
            // Only "?" carries a help message, so "h" and "help" work but stay hidden in the usage
            // screen.
            cmd.AddOption("?", "Display this help");
            cmd.AddOption("h");
            cmd.AddOption("help");
            cmd.SetHelpOptions("?", "h", "help");

            // > RPEEnc "" /Password "XXX"
            cmd.AddOption(optPassword);
            cmd.AddOptionParam(optPassword, "password", "The file password (enclosed in double-quotes)");
            // Required, so a command line without /password fails Parse and shows usage unless a
            // help option is present.
            cmd.RequiredOptions(optPassword);

            // > RPEEnc "" /decrypt
            cmd.AddOption(optDecrypt, "Decrypt the input file");

            // > RPEEnc "" /Output ""
            cmd.AddOption(optOutput, "Output file or directory (default: input file directory)");
            // This parameter has no help message, so it is not listed under Parameters.
            cmd.AddOptionParam(optOutput, "file");

            // > RPEEnc "" /nooverwrite
            cmd.AddOption(optNoOverwrite, "Disable file overwriting");

            // Examples
            cmd.AddExample("\"out.hex\" /password \"0123456789\"");
            cmd.AddExample("\"out.hex\" /password \"0123456789\" /output \"out.rpe\"");
            cmd.AddExample("\"out.rpe\" /decrypt /password \"0123456789\" /output \"D:\\outputdir\\\"");

            return cmd;
        }

        /// <summary>
        /// Refuses an existing file up front when overwriting is disabled, and creates a missing
        /// target directory; any failure there is swallowed inside Utility.CreateFileDirectory.
        /// </summary>
        internal static RFPManager.ErrorCode PrepareOutputFile(string outputFileName, bool isOverwrite)
        {
            // Check file overwriting
            if (!isOverwrite && System.IO.File.Exists(outputFileName))
            {
                return RFPManager.ErrorCode.FILE_ALREADY_EXISTS;
            }

            // Prepare output directory
            Utility.CreateFileDirectory(outputFileName);

            return RFPManager.ErrorCode.OK;
        }

        internal static bool Run(CommandLine cmd)
        {
            // Prepare parameters
            string strInputFile = cmd.GetGlobalParam();
            string strOutputFile = cmd.GetOptionParam(optOutput);
            string strPassword = cmd.GetOptionParam(optPassword);
            bool isDecrypt = cmd.HasOption(optDecrypt);
            // Overwriting is on by default and /nooverwrite turns it off; the same choice is
            // passed to the library as the Overwrite flag.
            bool isOverwrite = !cmd.HasOption(optNoOverwrite);

            // Check password format
            if (!CheckPassword(strPassword))
            {
                Console.WriteLine("Error: Invalid password format");
                return false;
            }

            // Fetch input file name
            strInputFile = Utility.GetFullPath(strInputFile);

            // Prepare Rfp flags
            RFPManager.ErrorCode rfpError = RFPManager.ErrorCode.OK;
            RFPManager.Flags rfpFlag = (isOverwrite) ? (RFPManager.Flags.Overwrite) : (RFPManager.Flags.None);

            // Decryption names its output after the name stored in the encrypted file, while
            // encryption uses the input name with its extension changed to rpe. Example: input
            // C:\w\out.hex without /output gives C:\w\out.rpe; with /output D:\dir\, the trailing
            // separator marks a directory, giving D:\dir\out.rpe.
            if (isDecrypt)
            {
                // Fetch base filename
                string baseFileName;
                rfpError = RFPManager.GetBaseFileName_RPE(strInputFile, out baseFileName);

                if (rfpError == RFPManager.ErrorCode.OK)
                {
                    // Create output file path
                    strOutputFile = Utility.CreateOutputFileName(strInputFile, strOutputFile, baseFileName);
                    rfpError = PrepareOutputFile(strOutputFile, isOverwrite);
                }

                if (rfpError == RFPManager.ErrorCode.OK)
                {
                    Console.WriteLine(string.Format("Decrypt : {0} -> {1}", DP(strInputFile), DP(strOutputFile)));
                    rfpError = RFPFunction.RFPHex_Decrypt(strInputFile, strOutputFile, strPassword, rfpFlag);
                }
            }
            else
            {
                // Create output file path
                strOutputFile = Utility.CreateOutputFileName(strInputFile, strOutputFile, Utility.GetFileNameWithExt(strInputFile, "rpe"));
                rfpError = PrepareOutputFile(strOutputFile, isOverwrite);

                if (rfpError == RFPManager.ErrorCode.OK)
                {
                    Console.WriteLine(string.Format("Encrypt : {0} -> {1}", DP(strInputFile), DP(strOutputFile)));
                    rfpError = RFPFunction.RFPHex_Encrypt(strInputFile, strOutputFile, strPassword, rfpFlag);
                }
            }

            // Rfp error
            if (rfpError != RFPManager.ErrorCode.OK)
            {
                // Maps library codes to messages: read and decrypt failures name the input file,
                // while existence and save failures name the output file; BAD_FILE and
                // INVALID_PASSWORD share one message.
                switch (rfpError)
                {
                    case RFPManager.ErrorCode.FILE_NOT_FOUND:
                    case RFPManager.ErrorCode.CANNOT_OPEN:
                        Console.WriteLine(string.Format("Error: Cannot open file {0}", DP(strInputFile)));
                        break;
                    case RFPManager.ErrorCode.FILE_ALREADY_EXISTS:
                        Console.WriteLine(string.Format("Error: File already exists {0}", DP(strOutputFile)));
                        break;
                    case RFPManager.ErrorCode.CANNOT_SAVE:
                        Console.WriteLine(string.Format("Error: Cannot save file {0}", DP(strOutputFile)));
                        break;
                    case RFPManager.ErrorCode.UNSUPPORTED_FILE:
                        Console.WriteLine(string.Format("Error: Unsupported file type {0}", DP(strInputFile)));
                        break;
                    case RFPManager.ErrorCode.BAD_FILE:
                    case RFPManager.ErrorCode.INVALID_PASSWORD:
                        Console.WriteLine(string.Format("Error: Cannot decrypt file {0}", DP(strInputFile)));
                        break;
                    case RFPManager.ErrorCode.OUTOFMEMORY:
                        Console.WriteLine("Error: Not enough memory");
                        break;
                    default:
                        // An unlisted code prints its enum name, or its raw number when the value
                        // has no name.
                        Console.WriteLine(string.Format("Error: Fatal {0}", rfpError.ToString()));
                        break;
                }
                return false;
            }
            else
            {
                Console.WriteLine("OK");
                return true;
            }
        }

        /// <summary>
        /// Accepts 1 to 64 characters drawn from ASCII letters, digits and the listed symbols.
        /// "0123456789" passes, "my pass" fails on the space and an empty value fails the length
        /// check.
        /// </summary>
        internal static bool CheckPassword(string password)
        {
            // Length check
            if ((password.Count() < 1) || (64 < password.Count()))
            {
                return false;
            }

            string allowChars = "!@#$%^&*()_-+=[]{};:<>|./?"; // Space is excluded

            foreach (char c in password)
            {
                // a-z
                if ('a' <= c && c <= 'z') continue;
                // A-Z
                if ('A' <= c && c <= 'Z') continue;
                // 0-9
                if ('0' <= c && c <= '9') continue;
                // Special char
                if (allowChars.Contains(c)) continue;

                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty path stays empty, so messages never show a pair of empty quotes.
        /// </summary>
        internal static string DP(string filename)
        {
            // Double quote path
            if (filename == "") return filename;
            return string.Format("\"{0}\"", filename);
        }
    }
}
