using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace MS_ImportPO.Tests
{
    public class JobTests
    {
        [Fact]
        public void Import_WritesOnePOPerSupplierWithSummedLinesTaxAndTotals_LogsAndMovesTheReport()
        {
            using (var server = new Server())
            {
                // A100 appears twice and is expected as one line of 8; because the stored PO
                // number is from another day, numbering restarts at -0001 for ACME and -0002 for
                // BOLT.
                string output = server.Run("A100,3", "B100,2", "A100,5", "A200,1");

                string acme = Server.Today + "-0001", bolt = Server.Today + "-0002", date = DateTime.Today.ToString("yyyy-MM-dd");
                Assert.Contains("Processing item: A200", output);
                Assert.Contains("PO Number: " + bolt + " added successfully", output);
                // ACME: A100 8×2.5=20 and A200 1×10=10 give a subtotal of 30; GST 5% and PST 7% on
                // A100 (1 and 1.4) and ECO 2% on A200 (0.2) give 2.6. BOLT: B100 2×4=8 with GST
                // 0.4.
                Assert.Equal(new[] { acme + "|ACME|MAIN|" + date + "|Imported|Net 30|1|30|2.6", bolt + "|BOLT|MAIN|" + date + "|Imported|Net 10|1|8|0.4" },
                    server.Query("SELECT strPONumber, strSupplierID, strWarehouseID, dtmDate, strOrderedBy, strPaymentTerms, ysnTaxByLineItem, dblSubTotal, ROUND(dblTax, 2) FROM tblPO ORDER BY strPONumber"));
                Assert.Equal(new[] { acme + "|A100|8|8|EA|2.5|2.5|AC-100|Widget", acme + "|A200|1|1|BX|10|10|AC-200|Gadget", bolt + "|B100|2|2|EA|4|4|BT-100|Bolt" },
                    server.Query("SELECT strPONumber, strItemNumber, dblQuantityOrdered, dblTotalQuantityOrdered, strUnitofMeasure, dblCost, dblLandedCost, strSupplierPartNumber, strDescription FROM tblPOLineItem ORDER BY lngLineNumber"));
                Assert.Equal(new[] { "A100|1|GST|0.05|1", "A100|2|PST|0.07|1.4", "A200|3|ECO|0.02|0.2", "B100|1|GST|0.05|0.4" },
                    server.Query("SELECT strItemNumber, lngTaxID, strTaxName, dblTaxRate, ROUND(dblTax, 2) FROM tblPOLineItemTaxDetail INNER JOIN tblPOLineItem ON tblPOLineItemTaxDetail.lngLineNumber = tblPOLineItem.lngLineNumber ORDER BY tblPOLineItem.lngLineNumber, lngTaxID"));

                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "log"), "MS_ImportPO_*.txt").Single());
                Assert.Contains("Adding PO Number: " + bolt + ", Supplier: BOLT", log);
                Assert.Contains("Item Number: A100, Qty: 8", log);
                // The report is expected to have left the folder for log/temp, under a name that
                // ends in _report.csv.
                Assert.False(File.Exists(Path.Combine(server.Folder, "report.csv")));
                Assert.Single(Directory.GetFiles(Path.Combine(server.Folder, "log", "temp"), "*_report.csv"));
            }
        }

        [Fact]
        public void PONumbers_AnotherDayRestartsAtOne_TheSameDayContinuesTheStoredSequence_NoNumberWritesNoPO()
        {
            using (var server = new Server())
            {
                // The first run of the day restarts at -0001 and stores -0002 as the next number.
                server.Run("B100,2");
                Assert.Equal(new[] { Server.Today + "-0002" }, server.Query("SELECT NextPONumber FROM tblPONextNumber"));

                // With today's number stored, the PO takes it as it is and the stored value steps
                // to -0008.
                server.Execute("UPDATE tblPONextNumber SET NextPONumber = @Value", Server.Today + "-0007");
                server.Run("B100,2");
                Assert.Equal(new[] { Server.Today + "-0001", Server.Today + "-0007" }, server.Query("SELECT strPONumber FROM tblPO ORDER BY strPONumber"));
                Assert.Equal(new[] { Server.Today + "-0008" }, server.Query("SELECT NextPONumber FROM tblPONextNumber"));

                // With no row in tblPONextNumber the run writes no PO, so the count stays at two.
                server.Execute("DELETE FROM tblPONextNumber");
                server.Run("B100,2");
                Assert.Equal(2, server.Query("SELECT strPONumber FROM tblPO").Count);
            }
        }

        [Fact]
        public void Login_FailsWhenTheDecryptedPasswordIsNotTheServers()
        {
            using (var server = new Server("AnotherPass2"))
            {
                Assert.Contains("Login failed for user 'msimport'", server.Run("B100,2"));
                Assert.Empty(server.Query("SELECT strPONumber FROM tblPO"));
            }
        }

        [Fact]
        public void NoLogPath_StopsWithTheMessageAndImportsNothing()
        {
            using (var server = new Server())
            {
                // An empty log path stops the run before anything is written.
                server.Execute("UPDATE tblOptions SET strLogFilePath = ''");
                Assert.Contains("The logging path or data path is not specified.  Unable to continue.", server.Run("B100,2"));
                Assert.Empty(server.Query("SELECT strPONumber FROM tblPO"));
            }
        }
    }

    public class RuleTests
    {
        [Fact]
        public void ParseTextFileCSV_SkipsThreeHeaderLinesAndDropsFooterLines()
        {
            string file = Path.GetTempFileName();
            // Three header lines, two item rows, a row of blank values and a footer; only the two
            // item rows should remain.
            File.WriteAllLines(file, new[] { "h1", "h2", "h3", "S1,A100,W,x,x,x,3,x", " ,,,,,,,", "S1,A200,W,x,x,x,1,x", "Report Printed on: today,,,,,,," });
            DataTable dt = Program.ParseTextFileCSV(file);
            File.Delete(file);
            Assert.Equal(new[] { "A100", "A200" }, dt.Rows.Cast<DataRow>().Select(r => (string)r[1]));
        }

        [Fact]
        public void BadRows_NonNumericQuantityAndNullCostAreLoggedAndUnknownItemAddsNothing_TheRestImport()
        {
            using (var server = new Server())
            {
                server.Execute("INSERT INTO tblInventory VALUES ('C100', 'ACME', 1, 'AC-300', 'EA', NULL, 'Broken')");
                // A100's quantity can't be parsed, C100 has a null cost and Z999 isn't in
                // tblInventory, so only B100 imports and ACME gets no PO.
                server.Run("A100,three", "C100,1", "Z999,4", "B100,2");
                Assert.Equal(new[] { "BOLT" }, server.Query("SELECT strSupplierID FROM tblPO"));
                Assert.Equal(new[] { "B100|2" }, server.Query("SELECT strItemNumber, dblQuantityOrdered FROM tblPOLineItem"));
                Assert.Contains("System.FormatException", File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "log"), "*.txt").Single()));
            }
        }

        [Fact]
        public void GetNewPurchaseOrderKey_ThrowsWithNoRowOrAValueWithoutDash()
        {
            using (var server = new Server())
            using (var db = new SqlConnection(server.ConnectionString))
            {
                db.Open();
                Program.sLogPath = Path.Combine(server.Folder, "log");
                // A stored value without a dash, and then no row at all, should each make key
                // generation throw.
                server.Execute("UPDATE tblPONextNumber SET NextPONumber = '2401010007'");
                Assert.ThrowsAny<Exception>(() => PurchaseOrderImporter.GetNewPurchaseOrderKey(db));
                server.Execute("DELETE FROM tblPONextNumber");
                Assert.ThrowsAny<Exception>(() => PurchaseOrderImporter.GetNewPurchaseOrderKey(db));
            }
        }
    }
}
