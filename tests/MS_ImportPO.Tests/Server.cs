using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MS_ImportPO.Tests
{
    /// <summary>
    /// The SQL Server stand-in on the port that msclient.xml names, over a fresh database made
    /// from src/schema.sql, with a log folder, a PO number of another day, two suppliers, their
    /// items and taxes.
    /// </summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Root comes from assembly metadata; it holds src/schema.sql and is the importer's working
        /// directory.
        /// </summary>
        public static readonly string Root = Metadata("Root");
        /// <summary>
        /// yyMMdd, the date prefix the PO numbers are expected to carry.
        /// </summary>
        public static readonly string Today = DateTime.Today.ToString("yyMMdd");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "MS_ImportPO_" + Guid.NewGuid().ToString("N"));
        public readonly string ConnectionString;
        readonly Process process;

        public Server(string password = "ImportPass1")
        {
            Directory.CreateDirectory(Folder);
            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" 14330 \"{1}/po.db\" msimport {2}", Metadata("SqlServer"), Folder, password))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Waits for the server's Listening line, so no connection is tried before it accepts
            // them.
            process.StandardOutput.ReadLine();
            ConnectionString = "Data Source=127.0.0.1,14330;DATABASE=MS_Data;Pooling=false;UID=msimport;PWD=" + password;
            Execute(File.ReadAllText(Path.Combine(Root, "src", "schema.sql")));
            // @Value fills tblOptions with the log folder; 240101-0007 is a PO number of another
            // day.
            Execute("INSERT INTO tblOptions VALUES (@Value); INSERT INTO tblPONextNumber VALUES ('240101-0007');" +
                "INSERT INTO tblSuppliers VALUES ('ACME', 'Net 30', 1), ('BOLT', 'Net 10', 2);" +
                "INSERT INTO tblInventory VALUES ('A100', 'ACME', 1, 'AC-100', 'EA', 2.5, 'Widget'), ('A200', 'ACME', 2, 'AC-200', 'BX', 10, 'Gadget'), ('B100', 'BOLT', 1, 'BT-100', 'EA', 4, 'Bolt');" +
                "INSERT INTO tblTax VALUES (1, 'GST', 0.05, 1), (2, 'PST', 0.07, 1), (3, 'ECO', 0.02, 2);" +
                "INSERT INTO tblTaxGroupTax VALUES (1, 1), (1, 2), (1, 3), (2, 1);", Path.Combine(Folder, "log"));
        }

        static string Metadata(string key) =>
            typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        public void Execute(string sql, object value = null)
        {
            using (var db = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, db))
            {
                // A null value adds no parameter, so SQL without @Value runs as it is.
                if (value != null)
                    command.Parameters.AddWithValue("@Value", value);
                db.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Each row as its values joined by '|'.</summary>
        public List<string> Query(string sql)
        {
            var rows = new List<string>();
            using (var db = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, db))
            {
                db.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(c => Convert.ToString(reader[c], CultureInfo.InvariantCulture))));
            }
            return rows;
        }

        /// <summary>
        /// Writes a report of three header lines, a row for each "item,quantity" and a footer, and
        /// runs the built program on it as its users do; returns what it printed.
        /// </summary>
        public string Run(params string[] items)
        {
            string report = Path.Combine(Folder, "report.csv");
            File.WriteAllLines(report, new[] { "Purchase Order Report", "Store,Item,Description,A,B,C,Qty,D", "" }
                .Concat(items.Select(i => string.Format("S1,{0},Description,x,x,x,{1},x", i.Split(',')[0], i.Split(',')[1])))
                .Concat(new[] { "Report Printed on: today,,,,,,," }));

            // The importer gets one argument: tester and the report path joined by '|'.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"tester|{1}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MS_ImportPO.exe"), report))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root
            };
            // MONO_IOMAP=all has Mono match file paths case-insensitively and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // Closing input gives any read from the console an end of stream instead of a
                // wait.
                program.StandardInput.Close();
                // Standard error is drained in the background while standard output is read, so
                // neither pipe can fill and block the program.
                var error = program.StandardError.ReadToEndAsync();
                string output = program.StandardOutput.ReadToEnd() + error.Result;
                program.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
