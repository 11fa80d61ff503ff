// Stand-in for the runtime dgl_runtime.dll that every compiled script calls: the project, its
// rules and fields, the ODBC connection and the generator that runs the rules. Written for this
// project from what the generated code calls; ../shared/runtime.md describes what it does.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Xml;
using GenTmpl;


namespace dgl_runtime
{
    // # ConnInfo

    public class ConnInfo
    {
        public enum DBType { ODBC };

        public DBType dbType = DBType.ODBC;
        public string sServer = "";     // the ODBC data source name
        public string sUser = "";
        public string sPassword = "";
        public string sOwner = "";
        public string sDatabase = "";

        public string MakeConString()
        {
            List<string> parts = new List<string>();
            if (sServer.Length > 0) parts.Add("DSN=" + sServer);
            if (sUser.Length > 0) parts.Add("UID=" + sUser);
            if (sPassword.Length > 0) parts.Add("PWD=" + sPassword);
            if (sDatabase.Length > 0) parts.Add("DATABASE=" + sDatabase);
            return string.Join(";", parts);
        }
    }


    // # DGDatabase

    public class DGDatabase
    {
        public ConnInfo cinfo;
        public Exception lastEx;
        internal OdbcConnection con;

        public bool Connect(ConnInfo info)
        {
            cinfo = info;
            try
            {
                con = new OdbcConnection(info.MakeConString());
                con.Open();
                return true;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                con = null;
                return false;
            }
        }

        public void Disconnect()
        {
            if (con != null) con.Close();
            con = null;
        }
    }


    // # DG_PROJECT

    public class DG_PROJECT
    {
        public DGDatabase db = new DGDatabase();
        public List<ONE_RULE> tabs = new List<ONE_RULE>();
        public List<NamedGen> ngens = new List<NamedGen>();
        public List<DGVariable> vars = new List<DGVariable>();

        public string sqlBefore = "";
        public string sqlAfter = "";
        public bool NoExec;
        public string SQLFile = "";
        public string TXTFile = "";
        public string XMLFile = "";
        public bool TruncateSQL;
        public string StmtDelimiter = ";";
        public string TxtDelimiter = ",";
        public bool TxtOutColumnNames;
        public bool TxtQuoteAlways;
        public string Description = "";
        public string Author = "";
    }


    // # ONE_RULE

    public class ONE_RULE
    {
        public enum ROW_COUNT_MODE { RCN_DEFAULT, RCN_RANDOM, RCN_TABLE, RCN_SQL, RCN_DRIVEN };

        public string Type = "";        // data, clear, table or object
        public string tabName = "";
        public List<ONE_FIELD> flds = new List<ONE_FIELD>();
        public List<string> clTabs = new List<string>();
        public string sqlBefore = "";
        public string sqlAfter = "";
        public string sOutFileSQL = "";
        public string sOutFileTXT = "";
        public string sOutFileXML = "";
        public string InsMode = "";
        public int PerTrans;
        public int nTables;
        public ROW_COUNT_MODE rc_mode = ROW_COUNT_MODE.RCN_DEFAULT;
        public int Records;
        public int RecordsFrom;
        public int RecordsTo;
        public string sCountTable = "";
        public string sCountColumn = "";
        public string sCountSQL = "";
        public int OType;
        public string OText = "";
    }


    // # ONE_FIELD, NamedGen, DGVariable

    public class ONE_FIELD
    {
        public string name;
        public string type = "";
        public string length = "";
        public string pattern = "";
        public int TypeCode;

        public ONE_FIELD(string name)
        {
            this.name = name;
        }
    }

    public class NamedGen
    {
        public string id;
        public string pattern;

        public NamedGen(string id, string pattern)
        {
            this.id = id;
            this.pattern = pattern;
        }
    }

    public class DGVariable
    {
        public string name;
        public string type;
        public string def;

        public DGVariable(string name, string type, string def)
        {
            this.name = name;
            this.type = type;
            this.def = def;
        }
    }


    // # DGenerator

    public class DGenerator
    {
        DG_PROJECT proj;
        List<ONE_RULE> rules;
        Action<string, int> ShowGUI;
        TEMPLATE_GEN tmpl = new TEMPLATE_GEN();
        OdbcTransaction tx;
        int inTx;       // rows in the open transaction
        int pos;        // percent of rules done

        // output files of the whole run and of the current rule
        StreamWriter sqlRun, sqlRule, txtRun, txtRule;
        XmlWriter xmlRun, xmlRule;

        public void PrepareRun(DG_PROJECT proj, List<ONE_RULE> rules, Action<string, int> ShowGUI)
        {
            this.proj = proj;
            this.rules = rules;
            this.ShowGUI = ShowGUI;
        }

        public void DoRun()
        {
            foreach (NamedGen g in proj.ngens) tmpl.gens[g.id] = g.pattern;
            foreach (DGVariable v in proj.vars) tmpl.vars[v.name] = v.def;
            sqlRun = OpenSQL(proj.SQLFile);
            txtRun = OpenTXT(proj.TXTFile);
            xmlRun = OpenXML(proj.XMLFile);

            Step(() => ExecGiven(proj.sqlBefore));
            for (int i = 0; i < rules.Count; i++)
            {
                ONE_RULE rule = rules[i];
                pos = i * 100 / rules.Count;
                string name = rule.Type == "clear" ? string.Join(", ", rule.clTabs) : rule.tabName;
                if (rule.Type == "object") name += " (object type " + rule.OType + ")";
                ShowGUI(string.Format("Rule {0} of {1}: {2} {3}", i + 1, rules.Count, rule.Type, name), pos);
                sqlRule = OpenSQL(rule.sOutFileSQL);
                txtRule = OpenTXT(rule.sOutFileTXT);
                xmlRule = OpenXML(rule.sOutFileXML);
                Step(() => RunRule(rule));
                CloseFiles(ref sqlRule, ref txtRule, ref xmlRule);
            }
            pos = 100;
            Step(() => ExecGiven(proj.sqlAfter));
            CloseFiles(ref sqlRun, ref txtRun, ref xmlRun);
            ShowGUI(string.Format("Done: {0} rules run.", rules.Count), pos);
        }

        // Runs one part of the run; a statement that fails ends that part only.
        void Step(Action part)
        {
            try
            {
                part();
            }
            catch (Exception ex)
            {
                if (tx != null) tx.Rollback();
                tx = null;
                ShowGUI("Error: " + ex.Message, pos);
            }
        }


        // # RunRule()

        void RunRule(ONE_RULE rule)
        {
            ExecGiven(rule.sqlBefore);
            switch (rule.Type)
            {
                case "clear":
                    foreach (string t in rule.clTabs) Exec("DELETE FROM " + Table(t), null);
                    break;
                case "table":
                    List<string> cols = new List<string>();
                    foreach (ONE_FIELD f in rule.flds)
                    {
                        cols.Add((f.name + " " + f.type + (string.IsNullOrEmpty(f.length) ? "" : "(" + f.length + ")")).Trim());
                    }
                    Exec("CREATE TABLE " + Table(rule.tabName) + " (" + string.Join(", ", cols) + ")", null);
                    break;
                case "object":
                    ExecGiven(rule.OText);
                    break;
                case "data":
                    RunData(rule);
                    break;
            }
            ExecGiven(rule.sqlAfter);
        }

        void RunData(ONE_RULE rule)
        {
            List<string> names = new List<string>();
            List<string> marks = new List<string>();
            foreach (ONE_FIELD f in rule.flds)
            {
                names.Add(f.name);
                marks.Add("?");
            }
            string sql = "INSERT INTO " + Table(rule.tabName) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", marks) + ")";
            if (proj.TxtOutColumnNames) WriteTXT(names);
            XmlWriter[] xmls = { xmlRun, xmlRule };

            // the value of the driving column for each row to write; null where no column drives
            List<object> rows = new List<object>();
            if (rule.rc_mode == ONE_RULE.ROW_COUNT_MODE.RCN_DRIVEN)
            {
                foreach (object value in Column("SELECT " + rule.sCountColumn + " FROM " + Table(rule.sCountTable)))
                {
                    for (int n = Between(rule.RecordsFrom, rule.RecordsTo); n > 0; n--) rows.Add(value);
                }
            }
            else
            {
                for (int n = RowCount(rule); n > 0; n--) rows.Add(null);
            }

            inTx = 0;
            foreach (object driven in rows)
            {
                List<string> values = new List<string>();
                foreach (ONE_FIELD f in rule.flds)
                {
                    bool drives = driven != null && string.Compare(f.name, rule.sCountColumn, true) == 0;
                    values.Add(drives ? Convert.ToString(driven) : tmpl.Generate(f.pattern ?? ""));
                }
                if (rule.PerTrans > 0 && !proj.NoExec && tx == null) tx = proj.db.con.BeginTransaction();
                Exec(sql, values);
                if (tx != null && ++inTx == rule.PerTrans)
                {
                    tx.Commit();
                    tx = null;
                    inTx = 0;
                }
                WriteTXT(values);
                foreach (XmlWriter x in xmls)
                {
                    if (x == null) continue;
                    x.WriteStartElement(rule.tabName);
                    for (int k = 0; k < names.Count; k++) x.WriteElementString(names[k], values[k]);
                    x.WriteEndElement();
                }
            }
            if (tx != null) tx.Commit();
            tx = null;
            ShowGUI(string.Format("{0}: {1} rows written.", rule.tabName, rows.Count), pos);
        }

        int RowCount(ONE_RULE rule)
        {
            switch (rule.rc_mode)
            {
                case ONE_RULE.ROW_COUNT_MODE.RCN_RANDOM:
                    return Between(rule.RecordsFrom, rule.RecordsTo);
                case ONE_RULE.ROW_COUNT_MODE.RCN_TABLE:
                    return Convert.ToInt32(Column("SELECT COUNT(" + rule.sCountColumn + ") FROM " + Table(rule.sCountTable))[0]);
                case ONE_RULE.ROW_COUNT_MODE.RCN_SQL:
                    return Convert.ToInt32(Column(rule.sCountSQL)[0]);
                default:
                    return rule.Records;
            }
        }

        int Between(int from, int to)
        {
            return tmpl.rnd.Next(from, to + 1);
        }

        string Table(string name)
        {
            return proj.db.cinfo.sOwner.Length > 0 ? proj.db.cinfo.sOwner + "." + name : name;
        }


        // # Statements

        // Reads the first column of a query's rows. Row counts are read even with NoExec, which
        // changes nothing on the database.
        List<object> Column(string sql)
        {
            List<object> values = new List<object>();
            using (OdbcCommand cmd = new OdbcCommand(sql, proj.db.con))
            using (OdbcDataReader rd = cmd.ExecuteReader())
            {
                while (rd.Read()) values.Add(rd.GetValue(0));
            }
            return values;
        }

        void ExecGiven(string sql)
        {
            if (!string.IsNullOrEmpty(sql)) Exec(sql, null);
        }

        // Writes the statement to the SQL files, its values as quoted literals, then runs it with
        // the values as ODBC parameters unless NoExec is set. The rule's file is open only while a
        // rule runs, so the project's own statements go to the project's file alone.
        void Exec(string sql, List<string> values)
        {
            string text = sql;
            if (values != null)
            {
                string[] parts = sql.Split('?');
                text = parts[0];
                for (int k = 0; k < values.Count; k++) text += "'" + values[k].Replace("'", "''") + "'" + parts[k + 1];
            }
            foreach (StreamWriter w in new[] { sqlRun, sqlRule })
            {
                if (w != null) w.Write(text + proj.StmtDelimiter + Environment.NewLine);
            }
            if (proj.NoExec) return;
            using (OdbcCommand cmd = new OdbcCommand(sql, proj.db.con, tx))
            {
                if (values != null)
                {
                    foreach (string v in values) cmd.Parameters.AddWithValue("?", v);
                }
                cmd.ExecuteNonQuery();
            }
        }


        // # Output files

        StreamWriter OpenSQL(string path)
        {
            return string.IsNullOrEmpty(path) ? null : new StreamWriter(path, !proj.TruncateSQL);
        }

        StreamWriter OpenTXT(string path)
        {
            return string.IsNullOrEmpty(path) ? null : new StreamWriter(path);
        }

        XmlWriter OpenXML(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            XmlWriter x = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
            x.WriteStartElement("data");
            return x;
        }

        void WriteTXT(List<string> values)
        {
            List<string> cells = new List<string>();
            foreach (string v in values) cells.Add(proj.TxtQuoteAlways ? "\"" + v + "\"" : v);
            foreach (StreamWriter w in new[] { txtRun, txtRule })
            {
                if (w != null) w.WriteLine(string.Join(proj.TxtDelimiter, cells));
            }
        }

        void CloseFiles(ref StreamWriter sql, ref StreamWriter txt, ref XmlWriter xml)
        {
            if (sql != null) sql.Close();
            if (txt != null) txt.Close();
            if (xml != null) xml.Close();
            sql = txt = null;
            xml = null;
        }
    }
}
