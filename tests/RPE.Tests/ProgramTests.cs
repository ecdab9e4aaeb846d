/*
 * Runs the RPE command-line tool end to end by calling Program.Main with argument arrays,
 * capturing console output and Environment.ExitCode, and checking the files written in a temporary
 * directory. xUnit builds a new instance for each test, so each test gets its own directory with
 * fresh Intel HEX and S-record inputs, and Dispose restores the working directory and deletes the
 * tree. Rpe wraps a single Main call and resets the exit code afterwards. Other tests call
 * Program.InitializeCommandLine, Program.CheckPassword and Utility.CreateOutputFileName directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RPE.Tests
{
    /// <summary>
    /// Runs the program through Program.Main in a temporary working directory, with relative paths
    /// as a user gives them on Linux. One class, so the tests that share the console and the
    /// working directory run one after another.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// One data record followed by an end record, separated by \n; Encrypt test checks that the
        /// first record does not appear in the encrypted output.
        /// </summary>
        const string IntelHex = ":10010000214601360121470136007EFE09D2190140\n:00000001FF\n";
        // Long enough to make a long data line in its .rpe file
        static readonly string SRecord = string.Concat(Enumerable.Repeat("S1130000285F245F2212226A000424290008237C2A\n", 300)) + "S9030000FC\n";

        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before it is changed below.
        /// </summary>
        readonly string oldDirectory = Environment.CurrentDirectory;
        readonly string dir = Directory.CreateTempSubdirectory("rpe-tests-").FullName;

        public ProgramTests()
        {
            // Every relative path in the tests, such as fw.hex or out/, resolves against this
            // process-wide setting.
            Environment.CurrentDirectory = dir;
            File.WriteAllText("fw.hex", IntelHex);
            File.WriteAllText("boot.s19", SRecord);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            // Recursive delete also removes out/, enc/ and dec/ created by the tests.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The exit status is read from Environment.ExitCode after Main runs, and stdout is
        /// captured in a StringWriter for assertions.
        /// </summary>
        static (int ExitCode, string Output) Rpe(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main(args);
                // The output is read here, before the finally block swaps the console back.
                return (Environment.ExitCode, output.ToString());
            }
            finally
            {
                // Restored in finally so a throwing Main does not leave later output going to this
                // StringWriter.
                Console.SetOut(console);
                // ExitCode is process-wide, so without this reset an error's 1 would carry into
                // the next successful call and break its assertion of 0.
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void Encrypt_WritesRpeNextToInputAndIntoOutputDirectory()
        {
            var result = Rpe("fw.hex", "/password", "abc123");
            Assert.Equal(0, result.ExitCode);
            Assert.EndsWith("OK" + Environment.NewLine, result.Output);
            // The plaintext record must not appear in fw.rpe, which was written next to the input
            // because no output was given.
            Assert.DoesNotContain(IntelHex.Split('\n')[0], File.ReadAllText("fw.rpe"));

            // The trailing slash marks out/ as a directory, so the file inside it keeps the name
            // fw.rpe.
            result = Rpe("fw.hex", "/password", "abc123", "/output", "out/");
            Assert.Equal(0, result.ExitCode);
            Assert.True(File.Exists("out/fw.rpe"));
        }

        [Fact]
        public void Decrypt_RestoresStoredNameAndBytes()
        {
            // Naming a file sets the .rpe name directly, while the directory form on the next line
            // derives boot.rpe from boot.s19.
            Assert.Equal(0, Rpe("fw.hex", "/password", "pw!", "/output", "enc/a.rpe").ExitCode);
            Assert.Equal(0, Rpe("boot.s19", "/password", "pw!", "/output", "enc/").ExitCode);

            foreach (var (rpe, name) in new[] { ("enc/a.rpe", "fw.hex"), ("enc/boot.rpe", "boot.s19") })
            {
                // Decrypting into a directory restores the stored input name, so a.rpe comes back
                // as dec/fw.hex.
                var result = Rpe(rpe, "/decrypt", "/password", "pw!", "/output", "dec/");
                Assert.Equal(0, result.ExitCode);
                Assert.EndsWith("OK" + Environment.NewLine, result.Output);
                Assert.Equal(File.ReadAllBytes(name), File.ReadAllBytes(Path.Combine("dec", name)));
            }
        }

        [Fact]
        public void HelpAndUsage()
        {
            foreach (var help in new[] { "/?", "/h", "/help" })
            {
                var result = Rpe(help);
                Assert.Equal(0, result.ExitCode);
                Assert.Contains("Usage: RPE  <file> /password <password> [options...]", result.Output);
            }

            var bad = Rpe("fw.hex");
            Assert.Equal(1, bad.ExitCode);
            Assert.Contains("Usage: RPE", bad.Output);
        }

        [Fact]
        public void Encrypt_ErrorsExitWithOne()
        {
            File.WriteAllText("notes.txt", "not a hex file\n");
            // A pre-existing fw.rpe makes /nooverwrite fail, and the final assertion checks that
            // no failing run replaced it.
            File.WriteAllText("fw.rpe", "old");
            var cases = new[]
            {
                (new[] { "fw.hex", "/password", "a b" }, "Error: Invalid password format"),
                (new[] { "missing.hex", "/password", "abc" }, "Error: Cannot open file"),
                (new[] { "fw.hex", "/password", "abc", "/nooverwrite" }, "Error: File already exists"),
                (new[] { "notes.txt", "/password", "abc" }, "Error: Unsupported file type"),
            };
            foreach (var (args, message) in cases)
            {
                var result = Rpe(args);
                Assert.Equal(1, result.ExitCode);
                Assert.Contains(message, result.Output);
            }
            Assert.Equal("old", File.ReadAllText("fw.rpe"));
        }

        [Fact]
        public void Decrypt_ErrorsExitWithOne()
        {
            Assert.Equal(0, Rpe("fw.hex", "/password", "right").ExitCode);

            // A wrong password must fail without writing dec/fw.hex.
            var wrong = Rpe("fw.rpe", "/decrypt", "/password", "wrong", "/output", "dec/");
            Assert.Equal(1, wrong.ExitCode);
            Assert.Contains("Error: Cannot decrypt file", wrong.Output);
            Assert.False(File.Exists("dec/fw.hex"));

            // A plain HEX file given to /decrypt is rejected rather than processed.
            var notRpe = Rpe("fw.hex", "/decrypt", "/password", "right", "/output", "dec/");
            Assert.Equal(1, notRpe.ExitCode);
            Assert.Contains("Error: Unsupported file type", notRpe.Output);
        }

        [Fact]
        public void CommandLine_RejectsUnknownRepeatedAndSurplusArguments()
        {
            var rejected = new[]
            {
                new[] { "fw.hex", "/Password", "abc" },
                new[] { "fw.hex", "/password", "abc", "/output", "a/", "/output", "b/" },
                new[] { "fw.hex", "/password", "abc", "extra.hex" },
                new[] { "fw.hex", "/password" },
            };
            foreach (var args in rejected)
            {
                // Rejected in turn: an option name in a different case, a repeated option, a
                // second file, and an option missing its value.
                Assert.False(Program.InitializeCommandLine().Parse(args));
            }

            var cmd = Program.InitializeCommandLine();
            // Quotes are stripped from values, and a switch may come before the file.
            Assert.True(cmd.Parse(new[] { "/decrypt", "\"fw.hex\"", "/password", "\"abc\"" }));
            Assert.Equal("fw.hex", cmd.GetGlobalParam());
            Assert.Equal("abc", cmd.GetOptionParam("password"));
            Assert.True(cmd.HasOption("decrypt"));
            Assert.False(cmd.HasOption("nooverwrite"));
        }

        [Fact]
        public void CheckPassword_AllowsOneTo64ListedChars()
        {
            // 64 characters is the upper bound; 65, an empty string, a space and a non-ASCII
            // letter all fail.
            Assert.True(Program.CheckPassword(new string('a', 64)));
            Assert.True(Program.CheckPassword("Az09!@#$%^&*()_-+=[]{};:<>|./?"));
            Assert.False(Program.CheckPassword(""));
            Assert.False(Program.CheckPassword(new string('a', 65)));
            Assert.False(Program.CheckPassword("pass word"));
            Assert.False(Program.CheckPassword("pässword"));
        }

        [Fact]
        public void CreateOutputFileName_PicksDefaultDirectoryOrFile()
        {
            string input = Path.Combine(dir, "fw.hex");
            // An empty output argument puts the file next to the input.
            Assert.Equal(Path.Combine(dir, "fw.rpe"), Utility.CreateOutputFileName(input, "", "fw.rpe"));
            Assert.Equal(Path.Combine(dir, "out", "fw.rpe"), Utility.CreateOutputFileName(input, "out/", "fw.rpe"));
            // Without a trailing slash and with no such directory, "out" is taken as the output
            // file name; once the directory exists, the same argument becomes a directory.
            Assert.Equal(Path.Combine(dir, "out"), Utility.CreateOutputFileName(input, "out", "fw.rpe"));
            Directory.CreateDirectory("out");
            Assert.Equal(Path.Combine(dir, "out", "fw.rpe"), Utility.CreateOutputFileName(input, "out", "fw.rpe"));
        }
    }
}
