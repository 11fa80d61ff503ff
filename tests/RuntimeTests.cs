/*
 * Each test builds tables in the folder's SQLite file with TestFolder.Sql, which connects directly
 * rather than through the data source. It then compiles and runs a script with CompileAndRun,
 * which fails the test if the compiler printed any ERR. Finally it reads back the tables, the
 * files the program wrote and the progress lines it printed.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;


namespace dgl_compiler.Tests
{
    /// Compiled scripts run against the SQLite data source "test" and fill it as they say.
    public class RuntimeTests
    {
        const string Connection = CompilerTests.Connection;

        [Fact]
        public void DataRuleFillsATableFromPatterns()
        {
            using (TestFolder t = new TestFolder())
            {
                t.Sql("CREATE TABLE t (id VARCHAR(10), name VARCHAR(10), code VARCHAR(10), country VARCHAR(2))");
                // The named generator code gives two letters or digits, a dash and three digits,
                // for example Q7-042. The variable country gives NZ. In "Aa{3}\N" the escaped N is
                // literal, so one value is Kxyz followed by N. The second rule names no table.
                string output = t.CompileAndRun(Connection
                    + "namedgenerators\nname code pattern \"XX-N{3}\"\n"
                    + "variables\nname country def NZ type string\n"
                    + "rule type data\ntable name t\nrowcount records 7\nfields\n"
                    + "field name id\npattern N{4}\nfield name name\npattern Aa{3}\\N\n"
                    + "field name code\npattern $code\nfield name country\npattern $country\n"
                    + "rule type data\nrowcount records 2\nfields\nfield name id\npattern N\n");
                // A progress line the compiled program prints after the data rule.
                Assert.Contains("t: 7 rows written.", output);
                var rows = t.Sql("SELECT id, name, code, country FROM t");
                // Exactly 7 rows shows the second rule added nothing to t.
                Assert.Equal(7, rows.Count);
                foreach (string[] row in rows)
                {
                    Assert.Matches("^[0-9]{4}$", row[0]);
                    Assert.Matches("^[A-Z][a-z]{3}N$", row[1]);
                    Assert.Matches("^[A-Z0-9]{2}-[0-9]{3}$", row[2]);
                    Assert.Equal("NZ", row[3]);
                }
            }
        }

        [Fact]
        public void ClearTableAndObjectRulesActOnTheDatabase()
        {
            using (TestFolder t = new TestFolder())
            {
                // old starts with two rows, so a count of 0 afterwards shows the clear rule
                // deleted them.
                t.Sql("CREATE TABLE old (a INTEGER)", "INSERT INTO old VALUES (1)", "INSERT INTO old VALUES (2)");
                // A variables section placed between rules must not stop the following rules.
                // Table and object rules take "name" rather than "table name".
                t.CompileAndRun(Connection
                    + "rule type clear\ntable name old\nvariables\nname x type string def 1\n"
                    + "rule type table\nname t2\nfields\nfield name a\ndatatype name INTEGER\nfield name b\ndatatype name VARCHAR length 5\n"
                    + "rule type object\nname v\nobject type 1 text \"CREATE VIEW v AS SELECT a FROM t2\"\n");
                Assert.Equal("0", t.Sql("SELECT COUNT(*) FROM old")[0][0]);
                // SQLite keeps a table's CREATE text as it was run, so this checks the exact
                // statement the table rule built from its datatype lines.
                Assert.Equal("CREATE TABLE t2 (a INTEGER, b VARCHAR(5))", t.Sql("SELECT sql FROM sqlite_master WHERE name = 't2'")[0][0]);
                // The object rule's text must have run as a statement and created the view.
                Assert.Equal("view", t.Sql("SELECT type FROM sqlite_master WHERE name = 'v'")[0][0]);
            }
        }

        [Fact]
        public void RowCountModes()
        {
            using (TestFolder t = new TestFolder())
            {
                // p holds three rows, a, b and c, which drive the table and driven modes.
                t.Sql("CREATE TABLE p (id VARCHAR(5))", "INSERT INTO p VALUES ('a')", "INSERT INTO p VALUES ('b')", "INSERT INTO p VALUES ('c')",
                      "CREATE TABLE r (id VARCHAR(5))", "CREATE TABLE tb (id VARCHAR(5))", "CREATE TABLE s (id VARCHAR(5))", "CREATE TABLE d (id VARCHAR(5), v VARCHAR(5))");
                // The expected counts are: random 2:4 gives 2 to 4 rows, table p column id gives
                // 3, and sql "SELECT 5" gives 5. Driven writes each of p's 3 ids twice, 6 rows in
                // all, with ids taken from p since that field has no pattern. transactionsize 4
                // commits after the 4th row and then the last 2 at the end.
                t.CompileAndRun(Connection
                    + "rule type data\ntable name r\nrowcount random 2:4\nfields\nfield name id\npattern N\n"
                    + "rule type data\ntable name tb\nrowcount table p column id\nfields\nfield name id\npattern N\n"
                    + "rule type data\ntable name s\nrowcount sql \"SELECT 5\"\nfields\nfield name id\npattern N\n"
                    + "rule type data\ntable name d\nrowcount driven p column id random 2:2\ntransactionsize 4\nfields\nfield name id\nfield name v\npattern N\n");
                int random = int.Parse(t.Sql("SELECT COUNT(*) FROM r")[0][0]);
                Assert.InRange(random, 2, 4);
                Assert.Equal("3", t.Sql("SELECT COUNT(*) FROM tb")[0][0]);
                Assert.Equal("5", t.Sql("SELECT COUNT(*) FROM s")[0][0]);
                var driven = t.Sql("SELECT id, COUNT(*) FROM d GROUP BY id ORDER BY id");
                // Each row of the grouped result is joined with a comma, for example "a,2".
                Assert.Equal(new[] { "a,2", "b,2", "c,2" }, driven.ConvertAll(row => string.Join(",", row)));
            }
        }

        [Fact]
        public void OutputFilesAndNoExec()
        {
            using (TestFolder t = new TestFolder())
            {
                t.Sql("CREATE TABLE t (a VARCHAR(5), b VARCHAR(5))");
                // With noexec 1 nothing reaches the table, not even the DELETE from sqlbefore.
                // truncatesql 1 rewrites out.sql instead of appending. txtheader, txtquotealways
                // and txtdelimiter make the TXT output a quoted, semicolon-separated file that
                // begins with the column names. The pattern O'N gives values such as O'7.
                t.CompileAndRun(Connection
                    + "project\nnoexec 1\ntofile out.sql\ntotxtfile out.txt\ntoxmlfile out.xml\ntruncatesql 1\n"
                    + "txtheader 1\ntxtquotealways 1\ntxtdelimiter ;\nsqlbefore \"DELETE FROM t\"\n"
                    + "rule type data\ntable name t\nrowcount records 2\nruletofile rule.sql\nfields\nfield name a\npattern O'N\nfield name b\npattern x\n");
                Assert.Equal("0", t.Sql("SELECT COUNT(*) FROM t")[0][0]);

                string sql = File.ReadAllText(t.PathOf("out.sql"));
                Assert.StartsWith("DELETE FROM t;", sql);
                // The SQL file writes each value as a literal with its quote doubled, for example
                // 'O''7'.
                Assert.Equal(2, Regex.Matches(sql, @"INSERT INTO t \(a, b\) VALUES \('O''[0-9]', 'x'\);").Count);
                // The project's sqlbefore runs before the rule's file opens, so rule.sql holds
                // only the rule's two INSERTs.
                Assert.DoesNotContain("DELETE", File.ReadAllText(t.PathOf("rule.sql")));
                Assert.Equal(2, Regex.Matches(File.ReadAllText(t.PathOf("rule.sql")), "INSERT").Count);

                string[] txt = File.ReadAllLines(t.PathOf("out.txt"));
                // Three lines: the header and the two rows.
                Assert.Equal(3, txt.Length);
                Assert.Equal("\"a\";\"b\"", txt[0]);
                // Unlike the SQL file, the TXT file leaves the quote inside a value as it is.
                Assert.Matches("^\"O'[0-9]\";\"x\"$", txt[1]);

                XmlDocument xml = new XmlDocument();
                xml.Load(t.PathOf("out.xml"));
                // Under the root, each row is an element named after the table, holding one child
                // element per column.
                XmlNodeList rows = xml.DocumentElement.SelectNodes("t");
                Assert.Equal(2, rows.Count);
                Assert.Equal("x", rows[1].SelectSingleNode("b").InnerText);
            }
        }

        [Fact]
        public void OSwitchSendsProgressToTheFile()
        {
            using (TestFolder t = new TestFolder())
            {
                t.Sql("CREATE TABLE t (a INTEGER)");
                // -o at compile time makes the compiled program write its progress to the named
                // file and print nothing.
                string output = t.CompileAndRun(Connection + "rule type clear\ntable name t\n", "-oprogress.txt");
                Assert.Equal("", output);
                Assert.Contains("Done: 1 rules run.", File.ReadAllText(t.PathOf("progress.txt")));
            }
        }

        [Fact]
        public void MissingDataSourceGivesAConnectionError()
        {
            using (TestFolder t = new TestFolder())
            {
                // nosuch is not defined in odbc.ini. Compiling succeeds, so the failure only shows
                // when the program runs, and its output starts with the connection error.
                string output = t.CompileAndRun("connection\ntype odbc\ndsn nosuch\nrule type clear\ntable name t\n");
                Assert.StartsWith("Connection error: ", output);
            }
        }
    }
}
