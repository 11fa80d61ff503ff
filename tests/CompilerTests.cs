/*
 * Runs the built compiler the way a user would, through TestFolder, each test in a fresh temporary
 * folder that is deleted afterwards. The checks cover the banner and error codes in what mono
 * printed, and which files the compiler left behind. Connection is the smallest script header that
 * compiles, and RuntimeTests reuses it.
 */
using System.IO;
using Xunit;


namespace dgl_compiler.Tests
{
    /// The compiler as a user runs it: its switches, its errors and the files it writes.
    public class CompilerTests
    {
        /// <summary>
        /// A connection block of type odbc on the data source "test", which TestFolder's odbc.ini
        /// defines. The trailing newline lets test scripts be appended as new lines.
        /// </summary>
        public const string Connection = "connection\ntype odbc\ndsn = test\n";
        const string Banner = "DGL Script Compiler DEMO. 2.3.00, Copyright";

        [Fact]
        public void HelpShowsTheBannerAndTheSwitches()
        {
            using (TestFolder t = new TestFolder())
            {
                string output = t.Mono(TestFolder.Compiler, "-h");
                // The banner must be the very first text printed.
                Assert.StartsWith(Banner, output);
                Assert.Contains("-s<source script file name>", output);
                Assert.Contains("-r<1|0> - copy or no runtime DLL to output", output);
            }
        }

        /// <summary>
        /// Each row's arguments are split on single spaces, so no argument may contain one. Every
        /// case must fail without writing out.exe, even though each passes -eout.exe.
        /// </summary>
        [Theory]
        [InlineData("ERR1000: Compiler expects at least two", "-eout.exe")]
        [InlineData("ERR1001: Invalid command line parameter format 'x.dgl'", "x.dgl -eout.exe")]
        [InlineData("ERR1005: Invalid command line parameter 'r' format", "-r2 -eout.exe")]
        [InlineData("ERR1006: Unknown command line parameter '-q'", "-q -eout.exe")]
        [InlineData("ERR1007: Both source and output files must be specified.", "-eout.exe -cout.cs")]
        [InlineData("ERR1009: Invalid command line parameter 'o' format", "-o -eout.exe")]
        [InlineData("ERR2000: Script file 'none.dgl' does not exists", "-snone.dgl -eout.exe")]
        public void SwitchErrors(string error, string args)
        {
            using (TestFolder t = new TestFolder())
            {
                // For example, "x.dgl -eout.exe" gives two arguments, and the first lacks a
                // leading dash, which gives ERR1001.
                Assert.Contains(error, t.Mono(TestFolder.Compiler, args.Split(' ')));
                Assert.False(File.Exists(t.PathOf("out.exe")));
            }
        }

        [Fact]
        public void ScriptErrorsCarryTheirLineNumber()
        {
            using (TestFolder t = new TestFolder())
            {
                string output = t.Compile(Connection + "\nbogus\n# a comment\npattern A\n");
                Assert.Contains("ERR3009: Line #5: Unrecognized command 'bogus' [bogus].", output);
                Assert.Contains("ERR3010: Line #7: Command 'pattern' is not suitable for this context 'CONNECTION'", output);
            }
        }

        [Fact]
        public void DatatypeWithoutValueIsSkipped()
        {
            using (TestFolder t = new TestFolder())
            {
                // The script has no connection block, and a datatype line has no value, yet it
                // must compile cleanly.
                string output = t.Compile("rule type data\nfields\nfield name f1\ndatatype\n");
                Assert.DoesNotContain("ERR", output);
                Assert.True(File.Exists(t.PathOf("out.exe")));
            }
        }

        [Fact]
        public void CSwitchKeepsTheTranslatedScript()
        {
            using (TestFolder t = new TestFolder())
            {
                t.Compile(Connection + "user dom\\user\nrule type data\ntable name t\nrowcount records 3\nfields\nfield name a\npattern N\n", "-cout.cs");
                string cs = File.ReadAllText(t.PathOf("out.cs"));
                Assert.Contains("proj.db.cinfo.sServer = @\"test\";", cs);
                Assert.Contains("proj.db.cinfo.sUser = @\"dom\\user\";", cs);
                Assert.Contains("pRule.Records = 3;", cs);
                Assert.Contains("pRule.flds.Add(pField = new ONE_FIELD(\"a\"));", cs);
                Assert.Contains("pRule.tabName = \"t\";", cs);
                Assert.True(File.Exists(t.PathOf("out.exe")));
            }
        }

        [Fact]
        public void ScriptWithoutFieldsCompilesWithoutError()
        {
            using (TestFolder t = new TestFolder())
            {
                // A clear rule with no fields section must still give out.exe.
                string output = t.Compile(Connection + "rule type clear\ntable name t\n");
                Assert.DoesNotContain("ERR", output);
                Assert.True(File.Exists(t.PathOf("out.exe")));
            }
        }

        [Fact]
        public void LSwitchSendsErrorsToTheLogFile()
        {
            using (TestFolder t = new TestFolder())
            {
                // With -l, errors go to the log file. Only the banner stays on the console.
                string output = t.Mono(TestFolder.Compiler, "-lerr.log", "-snone.dgl", "-eout.exe");
                // Trimmed and split on newlines, the console output must be exactly one line.
                Assert.Single(output.Trim().Split('\n'));
                Assert.StartsWith(Banner, output);
                Assert.Contains("ERR2000: Script file 'none.dgl' does not exists", File.ReadAllText(t.PathOf("err.log")));
            }
        }

        [Fact]
        public void RSwitchCopiesTheRuntimeOrNot()
        {
            // The five files that -r1 must put beside out.exe.
            string[] runtime = { "GenTmpl.dll", "dgl_runtime.dll", "libaccess.dll", "common3base.dll", "library.mdb" };
            using (TestFolder copied = new TestFolder())
            using (TestFolder none = new TestFolder())
            using (TestFolder own = new TestFolder())
            {
                copied.Compile(Connection, "-r1");
                // -r0 copies none of them, but it must still write out.exe.
                none.Compile(Connection, "-r0");
                // the compiler run in its own folder, where the runtime files already are
                File.Copy(TestFolder.Compiler, own.PathOf("dgl_compiler.exe"));
                foreach (string file in runtime)
                {
                    Assert.True(File.Exists(copied.PathOf(file)), file);
                    Assert.False(File.Exists(none.PathOf(file)), file);
                    File.Copy(Path.Combine(Path.GetDirectoryName(TestFolder.Compiler), file), own.PathOf(file));
                }
                Assert.True(File.Exists(none.PathOf("out.exe")));
                File.WriteAllText(own.PathOf("s.dgl"), Connection);
                own.Mono(own.PathOf("dgl_compiler.exe"), "-ss.dgl", "-eout.exe");
                Assert.True(File.Exists(own.PathOf("out.exe")));
            }
        }
    }
}
