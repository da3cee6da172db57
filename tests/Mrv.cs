using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    // A test removes the files it wrote when it ends (the family folder value in Mono's registry is put back by
    // ImportTests.WithFamilyFolder).
    public abstract class LeavesNothing : IDisposable
    {
        public void Dispose()
        {
            // Dispose runs even for a test that wrote no file, so the folder may not exist; the
            // delete is recursive and takes the folders made by NewPath too.
            if (Directory.Exists(Mrv.Folder))
                Directory.Delete(Mrv.Folder, true);
        }
    }

    // MRV files made from the schema, as the CAD program would write them.
    static class Mrv
    {
        // Every file a test writes is under this folder, which the test removes when it ends.
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "mrv-tests-" + Process.GetCurrentProcess().Id);

        // A new path in the folder, with this extension (none for a folder).
        public static string NewPath(string extension = "")
        {
            Directory.CreateDirectory(Folder);
            // The "N" format gives 32 hex digits with no hyphens, so the name needs no quoting.
            return Path.Combine(Folder, Guid.NewGuid().ToString("N") + extension);
        }

        // A new MRV file from the schema, then the given SQL (rows, or changes to the schema).
        public static string Create(string sql = "")
        {
            string file = NewPath(".mrv");
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RDataDist.sql"));
            // The path is quoted because the temp folder can contain spaces.
            ProcessStartInfo psi = new ProcessStartInfo("sqlite3", "\"" + file + "\"") { RedirectStandardInput = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                // The schema runs first, so the given SQL can fill or alter its tables.
                p.StandardInput.Write(schema + "\n" + sql);
                // Closing standard input ends sqlite3's input, so it exits; without this
                // WaitForExit would never return.
                p.StandardInput.Close();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("sqlite3 failed on the schema or: " + sql);
            }
            return file;
        }

        // The first column of the query's first row, read through the Access driver as the add-ins read.
        public static object Scalar(string file, string sql)
        {
            using (OdbcConnection conn = new OdbcConnection("Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + file + ";"))
            {
                conn.Open();
                return new OdbcCommand(sql, conn).ExecuteScalar();
            }
        }

        // Adds a row to the table: the given columns' values, and for every other column 2 (a number) or 'x' (text).
        public static void Insert(string file, string table, params object[] columnsAndValues)
        {
            using (OdbcConnection conn = new OdbcConnection("Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + file + ";"))
            {
                conn.Open();
                OdbcCommand insert = new OdbcCommand("", conn);
                using (OdbcDataReader reader = new OdbcCommand("SELECT * FROM " + table, conn).ExecuteReader())
                {
                    string[] columns = new string[reader.FieldCount];
                    for (int i = 0; i < columns.Length; i++)
                    {
                        // Brackets let column names with spaces or reserved words parse in Access
                        // SQL.
                        columns[i] = "[" + reader.GetName(i) + "]";
                        // Only an even index is a column name; an odd one is a value. For example,
                        // ("Name", "Pipe") sets Name to "Pipe".
                        int given = Array.IndexOf(columnsAndValues, reader.GetName(i));
                        object value = given >= 0 && given % 2 == 0 ? columnsAndValues[given + 1] : reader.GetDataTypeName(i).StartsWith("VARCHAR") ? (object)"x" : 2;
                        // The placeholders are positional "?", so the parameter names don't
                        // matter, only that they are added in column order.
                        insert.Parameters.AddWithValue("p" + i, value);
                    }
                    insert.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";
                }
                // This runs after the reader is closed, with the text built from the columns it
                // reported.
                insert.ExecuteNonQuery();
            }
        }

        // The first row of the query, its values joined by "|" (invariant culture).
        public static string Row(string file, string sql)
        {
            using (OdbcConnection conn = new OdbcConnection("Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + file + ";"))
            {
                conn.Open();
                using (OdbcDataReader reader = new OdbcCommand(sql, conn).ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    string[] values = new string[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                    return string.Join("|", values);
                }
            }
        }
    }
}
