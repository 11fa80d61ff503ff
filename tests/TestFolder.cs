using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;


namespace dgl_compiler.Tests
{
    /// <summary>
    /// A fresh temporary folder in which the built dgl_compiler.exe and the programs it writes run
    /// with mono, as a user runs them. Its odbc.ini defines the data source "test" on the SQLite
    /// file test.db in the folder.
    /// </summary>
    public class TestFolder : IDisposable
    {
        public static readonly string Compiler = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dgl_compiler.exe");
        public string Dir = Path.Combine(Path.GetTempPath(), "dgl_" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "odbc.ini"), "[test]\nDriver=SQLite3\nDatabase=" + Path.Combine(Dir, "test.db") + "\n");
        }

        public string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// Runs a program with mono in the folder and returns what it printed.
        public string Mono(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["ODBCINI"] = PathOf("odbc.ini");
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// Writes the script to s.dgl and compiles it to out.exe with the extra switches given.
        public string Compile(string script, params string[] switches)
        {
            File.WriteAllText(PathOf("s.dgl"), script);
            List<string> args = new List<string> { "-ss.dgl", "-eout.exe" };
            args.AddRange(switches);
            return Mono(Compiler, args.ToArray());
        }

        /// Compiles the script, checks that no error was reported, and runs the program.
        public string CompileAndRun(string script, params string[] switches)
        {
            string output = Compile(script, switches);
            Xunit.Assert.DoesNotContain("ERR", output);
            return Mono("out.exe");
        }

        /// Runs the statements on test.db and returns the rows of the last one.
        public List<string[]> Sql(params string[] statements)
        {
            List<string[]> rows = new List<string[]>();
            using (OdbcConnection con = new OdbcConnection("Driver=SQLite3;Database=" + PathOf("test.db")))
            {
                con.Open();
                foreach (string sql in statements)
                {
                    rows.Clear();
                    using (OdbcDataReader rd = new OdbcCommand(sql, con).ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            string[] row = new string[rd.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = Convert.ToString(rd.GetValue(i));
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
