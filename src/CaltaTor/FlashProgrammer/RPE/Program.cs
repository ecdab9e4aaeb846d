/*
 * Encrypts a file with a password or, with -decrypt, decrypts it through RfpFile, as a
 * command-line tool. Main builds the parser from InitializeCommandLine, parses the arguments and,
 * unless help was asked for, hands the parser to Run. Run checks the password with CheckPassword,
 * works out the output path, vets it with PrepareOutputFile, then calls RFPHex_Encrypt or
 * RFPHex_Decrypt. The error code ends in ShowResult, whose true or false Main turns into exit code
 * 0 or 1.
 */
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.CommandLine;
using System;
using System.Linq;

namespace CaltaTor.FlashProgrammer.RPE
{
    class Program
    {
        /// <summary>
        /// Option names used both to register options in InitializeCommandLine and to read them in
        /// Run; both sides must use the same field, or Run will not see what the user typed.
        /// </summary>
        static readonly string optDecrypt = "decrypt"; //Decrypt.
        static readonly string optPassword = "password"; //Password.
        static readonly string optOutput = "output"; //Output.
        static readonly string optNoOverwrite = "nooverwrite"; //Disable overwriting.

        /// <summary>
        /// Entry point.
        /// </summary>
        static void Main(string[] args)
        {
            var cl = InitializeCommandLine();

            // The title is printed before parsing, so it appears even when the arguments are
            // rejected.
            cl.ShowTitle();
            Console.WriteLine("");

            try
            {
                cl.Parse(args);
                // Help takes priority over every other option: Run is not called and the exit code
                // is 0 even if other options were given.
                if (cl.SpecifiedHelpOption()) { cl.ShowUsage(); Environment.ExitCode = 0; }
                else Environment.ExitCode = (Run(cl)) ? 0 : 1;
            }
            catch (Exception)
            {
                // Any exception from parsing or from Run ends here, so every such failure shows
                // the usage text and sets exit code 1.
                cl.ShowUsage();
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Initialize command line.
        /// </summary>
        internal static CommandLineParser InitializeCommandLine()
        {
            var cl = new CommandLineParser("");

            cl.Title = "Elmerex Flash Programmer Encryption Tool";
            cl.Version = "V1.02";
            cl.AddHelpOptions(new string[] { "?", "h", "help" });

            var main = cl.MainCategory;
            // The input file is the positional option with an empty name; Run reads it back with
            // the same empty key.
            main.Add("", "", "") //Input file.
                .Param("<file>", "The input file")
                .NoOverwrite().GlobalHelp().Required();
            main.Add(optPassword, "The file password (enclosed in double-quotes)", "") //Password.
                .Param("<password>", "").Required();
            main.Add(optDecrypt, "Decrypt the input file", ""); //Decrypt.
            main.Add(optOutput, "Output file or directory (default: input file directory)", "") //Output.
                .Param("<file>", "");
            main.Add(optNoOverwrite, "Disable file overwriting", ""); //Disable overwriting.

            main.AddExample("\"out.hex\" -password \"0123456789\"");
            main.AddExample("\"out.hex\" -password \"0123456789\" -output \"out.rpe\"");
            main.AddExample("\"out.rpe\" -decrypt -password \"0123456789\" -output \"D:\\outputdir\\\"");

            return cl;
        }

        /// <summary>
        /// Prepare the output file.
        /// </summary>
        /// <param name="io">Pass the output file path.</param>
        /// <param name="nooverwrite">Determination of overwriting.</param>
        internal static ApiErrorCode PrepareOutputFile(string io, bool nooverwrite)
        {
            // Returns Erc_FileIsAlreadyExist only when the flag is false and the file exists; Run
            // passes its fileOverwrite value here, so an existing output file is refused only when
            // -nooverwrite was given.
            if (!nooverwrite && System.IO.File.Exists(io)) return ApiErrorCode.Erc_FileIsAlreadyExist;

            // The directory is created before the encrypt or decrypt call writes into it.
            FilePath.CreateFileDirectory(io); //Create directory if it does not exist.

            return ApiErrorCode.Erc_Success;
        }

        /// <summary>
        /// Run command line.
        /// </summary>
        /// <param name="cl">Command line parser.</param>
        internal static bool Run(CommandLineParser cl)
        {
            //Get commandline parameters.
            string fileInPath = cl.ReadSingleOptionParameterOrDefault("", "");
            // Holds the raw -output value, empty if absent, and is later replaced by the full
            // output file path.
            string fileOutDir = cl.ReadSingleOptionParameterOrDefault(optOutput, "");
            string fileAttr = cl.ReadSingleOptionParameterOrDefault(optPassword, "");
            bool fileDecrypt = cl.SpecifiedOption(optDecrypt);
            // True unless -nooverwrite was given; it drives both PrepareOutputFile and the
            // FileFlags passed to the library.
            bool fileOverwrite = (cl.SpecifiedOption(optNoOverwrite) == false);

            //Check password.
            if (CheckPassword(fileAttr) == false) { Console.WriteLine("Error: Invalid password format"); return false; }

            // The input path is made full before it is used to build the output name and in
            // messages.
            fileInPath = FilePath.GetFullPath(fileInPath);

            //Prepare extended flags.
            ApiErrorCode res = ApiErrorCode.Erc_Success;
            FileFlags flags = (fileOverwrite) ? FileFlags.FileFlags_Overwrite : FileFlags.FileFlags_None;
            string fname = null;

            //Decrypt.
            if (fileDecrypt)
            {
                // The output file name for decryption is read from the Name key of the File
                // section of the input file into fname.
                res = RfpFile.ReadProfileString(fileInPath, "File", "Name", ref fname);
                // A missing section is remapped so ShowResult prints "Unsupported file type"
                // rather than "Cannot decrypt file".
                if (res == ApiErrorCode.Erc_NoSection) res = ApiErrorCode.Erc_UnsupportedFile;

                //Prepare output file.
                if (res == ApiErrorCode.Erc_Success)
                {
                    // The input path, the -output value and fname are combined into the output
                    // file path.
                    fileOutDir = FilePath.CreateOutputFileName(fileInPath, fileOutDir, fname);
                    res = PrepareOutputFile(fileOutDir, fileOverwrite);
                }

                if (res == ApiErrorCode.Erc_Success) //Perform decryption.
                {
                    Console.WriteLine("Decrypt : " + fileInPath.DP() + " -> " + fileOutDir.DP());
                    res = RfpFile.RFPHex_Decrypt(fileInPath, fileOutDir, fileAttr, flags);
                }
            }

            //Encrypt.
            else
            {
                // For encryption the file name handed over is built from the input path and "rpe".
                fileOutDir = FilePath.CreateOutputFileName(fileInPath, fileOutDir,
                    FilePath.GetFileNameWithExt(fileInPath, "rpe"));

                //Prepare output file.
                res = PrepareOutputFile(fileOutDir, fileOverwrite);

                if (res == ApiErrorCode.Erc_Success)
                {
                    Console.WriteLine("Encrypt : " + fileInPath.DP() + " -> " + fileOutDir.DP());
                    res = RfpFile.RFPHex_Encrypt(fileInPath, fileOutDir, fileAttr, flags);
                }
            }

            // By now fileOutDir holds the output file path, which the messages name.
            return ShowResult(res, fileInPath, fileOutDir); //Show Result.
        }

        /// <summary>
        /// Show the result.
        /// </summary>
        internal static bool ShowResult(ApiErrorCode res, string fIn, string fOut)
        {
            if (res == ApiErrorCode.Erc_Success) { Console.WriteLine("OK"); return true; }

            switch (res)
            {
                case ApiErrorCode.Erc_NotEnoughMemory: Console.WriteLine("Error: Not enough memory"); break;
                case ApiErrorCode.Erc_FileNotFound:
                // Not found and cannot open share one message naming the input file.
                case ApiErrorCode.Erc_CannotOpenFile: Console.WriteLine("Error: Cannot open file " + fIn.DP()); break;
                // Output-side errors name the output file instead.
                case ApiErrorCode.Erc_FileIsAlreadyExist: Console.WriteLine("Error: File already exists " + fOut.DP()); break;
                case ApiErrorCode.Erc_CannotSaveFile: Console.WriteLine("Error: Cannot save file " + fOut.DP()); break;
                case ApiErrorCode.Erc_UnsupportedFile: Console.WriteLine("Error: Unsupported file type " + fIn.DP()); break;
                case ApiErrorCode.Erc_NoSection:
                // Erc_NoSection from the first read was already remapped, so it arrives here only
                // from the library calls.
                case ApiErrorCode.Erc_RFPHexErr_Decode: Console.WriteLine("Error: Cannot decrypt file " + fIn.DP()); break;
                // Any other code prints its enum member name.
                default: Console.WriteLine("Error: Fatal " + res.ToString()); break;
            }
            return false;
        }

        /// <summary>
        /// Check the password.
        /// </summary>
        internal static bool CheckPassword(string strPass)
        {
            // Accepts 1 to 64 chars; for example "0123456789" has 10 chars, all digits, and
            // passes.
            if ((1 > strPass.Count()) || (strPass.Count() > 64)) return false;

            // Space, comma, quotes and backslash are not in this list, so "abc def" fails at the
            // space.
            string valid = "!@#$%^&*()_-+=[]{};:<>|./?";
            foreach (char ch in strPass)
            {
                //Letter.
                if (('a' <= ch && ch <= 'z') ||
                    ('A' <= ch && ch <= 'Z') ||
                    ('0' <= ch && ch <= '9')) continue;

                //Symbol.
                if (valid.Contains(ch)) continue;

                // The first char that is neither an ASCII letter or digit nor in the list rejects
                // the whole password.
                return false;
            }
            return true;
        }
    }
}
