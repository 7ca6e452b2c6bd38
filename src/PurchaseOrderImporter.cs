/*
 * Turns parsed CSV rows into purchase orders: each row's item number and quantity are looked up in
 * the inventory and supplier tables, and the matches are collected into the Items and Suppliers
 * tables of the shared ds dataset. Then one PO header is written per distinct supplier, using a
 * number from GetNewPurchaseOrderKey. It is followed by one line item per distinct item with
 * quantities summed, tax detail rows for each line, and finally the header's subtotal and tax. One
 * connection and one command object are reused for all of these statements, so each reader must be
 * closed before the next command runs; getDataField is a separate one-value query helper with its
 * own connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace MS_ImportPO
{
    class PurchaseOrderImporter
    {

        /// <summary>
        /// Static, so the rows added to Items and Suppliers stay for the life of the process, and
        /// processPOs reads back everything collected in them.
        /// </summary>
        static DataSetFilter ds = new DataSetFilter();

        public static void processPOs(string ConnectionString, string sUser, DataTable dt)
        {

            // Indexes into the CSV table: Column1 holds the item number and Column6 the quantity.
            int rowItemIndex = 1;
            int rowQtyIndex = 6;
            string sSQL = "";

            // This connection is closed once every PO is written.
            SqlConnection dbSupplier = new SqlConnection(ConnectionString);
            dbSupplier.Open();
            SqlCommand dbCommand = new SqlCommand("", dbSupplier);

            Program.WriteToFile(Console.Title);
            // The logged total is one less than the number of parsed rows.
            Program.WriteToFile(string.Format("Total items to process: {0}", dt.Rows.Count - 1));

            foreach(DataRow row in dt.Rows)
            {
                SqlDataReader dbreader = null;
                try
                {
                    string ItemNumber = row.ItemArray.GetValue(rowItemIndex).ToString();
                    // Parsed with the current culture; a blank, missing or non-numeric quantity
                    // throws, so the catch below logs the row and moves on to the next.
                    double ItemQty = Convert.ToDouble(row.ItemArray.GetValue(rowQtyIndex));

                    Program.WriteToFile(string.Format("Processing item: {0}", ItemNumber));
                    Console.WriteLine(string.Format("Processing item: {0}", ItemNumber));

                    sSQL = "SELECT tblInventory.SupplierID, tblInventory.lngTaxCategoryID, SupplierPartNumber, UnitofMeasure, Cost, Description, tblSuppliers.PaymentTerms, tblSuppliers.lngTaxGroupID FROM tblInventory INNER JOIN tblSuppliers ON tblInventory.SupplierID = tblSuppliers.SupplierID WHERE(ItemNumber = @ItemNumber)";

                    if (Program.bDEBUG == true)
                        Program.WriteToFile(sSQL);

                    dbCommand.CommandText = sSQL;
                    // Clearing first matters because the same command object carries every
                    // statement in this method.
                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.AddWithValue("@ItemNumber", ItemNumber);

                    dbreader = dbCommand.ExecuteReader();
                    // An item number with no match adds nothing and logs no error; an item
                    // matching several inventory rows adds one Items row per match, each with the
                    // full CSV quantity.
                    while (dbreader.Read())
                    {
                        DataSetFilter.ItemsRow newItemsRow = ds.Items.NewItemsRow();

                        newItemsRow["ItemNumber"] = ItemNumber;
                        newItemsRow["OrderQty"] = ItemQty;
                        newItemsRow["Description"] = dbreader["Description"].ToString();
                        newItemsRow["UnitOfMeasure"] = dbreader["UnitofMeasure"].ToString();
                        newItemsRow["SupplierPartNumber"] = dbreader["SupplierPartNumber"].ToString();
                        newItemsRow["SupplierID"] = dbreader["SupplierID"].ToString();
                        newItemsRow["dblCost"] = Convert.ToDouble(dbreader["Cost"]);
                        newItemsRow["TaxCategoryID"] = Convert.ToInt32(dbreader["lngTaxCategoryID"]);

                        ds.Items.AddItemsRow(newItemsRow);

                        // Keeps one Suppliers row per SupplierID. Quotes are doubled because the
                        // ID sits inside a DataTable filter literal, and the payment terms and tax
                        // group come from the first row seen for that supplier.
                        DataRow[] resultSuppliersRow = ds.Suppliers.Select(string.Format("SupplierID='{0}'", dbreader["SupplierID"].ToString().Replace("'", "''")));
                        if(resultSuppliersRow.Length == 0)
                        {
                            DataSetFilter.SuppliersRow newSuppliersRow = ds.Suppliers.NewSuppliersRow();
                            newSuppliersRow["SupplierID"] = dbreader["SupplierID"].ToString();
                            newSuppliersRow["PaymentTerms"] = dbreader["PaymentTerms"].ToString();
                            newSuppliersRow["TaxGroupID"] = Convert.ToInt32(dbreader["lngTaxGroupID"]);

                            ds.Suppliers.AddSuppliersRow(newSuppliersRow);
                        }
                    }
                    // The reader must be closed before the same connection runs another command;
                    // if an exception occurs first, the catch closes it.
                    dbreader.Close();

                    
                }
                catch (Exception e)
                {
                    dbreader?.Close();
                    // A failing row is logged and skipped, and the loop carries on with the next
                    // row.
                    Program.WriteToFile(string.Format("db.processPOs \r\n Error = {0}", e.ToString()));
                    
                }

            }

            // An empty filter returns every collected supplier row.
            DataRow[] Suppliers = ds.Suppliers.Select("");

            foreach(DataRow supplier in Suppliers)
            {

                try
                {
                    string sSupplierID = supplier.Field<string>("SupplierID");
                    string sPaymentTerms = supplier.Field<string>("PaymentTerms");

                    // If key generation fails it throws, and this supplier's PO is not written.
                    string sPONumber = GetNewPurchaseOrderKey(dbSupplier);
                    // Holds the identity of the last inserted line item, which links its tax rows;
                    // it keeps its previous value if the identity query returns no row.
                    int lngPRKeyLineItem = 0;

                    // Warehouse, ordered-by text and the tax-by-line flag are fixed values, and
                    // the date is sent as a yyyy-MM-dd string.
                    sSQL = "INSERT INTO tblPO (strPONumber,strSupplierID,strWarehouseID,dtmDate,strOrderedBy,strPaymentTerms,ysnTaxByLineItem) VALUES " +
                        "(@PONumber,@SupplierID, 'MAIN',@Date, 'Imported', @PaymentTerms,1)";

                    dbCommand.CommandText = sSQL;
                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.AddWithValue("@PONumber", sPONumber);
                    dbCommand.Parameters.AddWithValue("@SupplierID", sSupplierID);
                    dbCommand.Parameters.AddWithValue("@Date", DateTime.Now.ToString("yyyy-MM-dd"));
                    dbCommand.Parameters.AddWithValue("@PaymentTerms", sPaymentTerms);

                    dbCommand.ExecuteNonQuery();

                    Program.WriteToFile(string.Format("Adding PO Number: {0}, Supplier: {1}", sPONumber, sSupplierID));

                    // Groups this supplier's Items rows by item number so a repeated item becomes
                    // one line: quantities are summed, while the text fields, cost and tax
                    // category take the minimum. For example, two CSV rows for item A with
                    // quantities 2 and 3 give one line with OrderQty 5.
                    var result = ds.Items.Where(x => x.SupplierID == sSupplierID)
                        .GroupBy(x => x.Field<string>("ItemNumber")).Select(x => new
                        {
                            ItemNumber = x.Key,
                            UOM = x.Min(y => y.Field<string>("UnitOfMeasure")),
                            Description = x.Min(y => y.Field<string>("Description")),
                            SupplierPartNumber = x.Min(y => y.Field<string>("SupplierPartNumber")),
                            OrderQty = x.Sum(y => y.Field<double>("OrderQty")),
                            dblCost = x.Min(y => y.Field<double>("dblCost")),
                            TaxCategoryID = x.Min(y => y.Field<int>("TaxCategoryID"))

                        }).ToList();

                        

                    for (int i = 0; i < result.Count; i++)
                    {
                        sSQL = "INSERT INTO tblPOLineItem (strItemNumber, dblQuantityOrdered, strUnitofMeasure, dblCost, strSupplierPartNumber, dblTotalQuantityOrdered, strDescription, dblLandedCost, strPONumber) " +
                        "VALUES(@ItemNumber,@OrderQty,@UOM,@Cost,@SupplierPartNumber,@OrderQty,@Description,@Cost,@PONumber)";

                        dbCommand.CommandText = sSQL;
                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.AddWithValue("@ItemNumber", result[i].ItemNumber);
                        dbCommand.Parameters.AddWithValue("@OrderQty", result[i].OrderQty);
                        dbCommand.Parameters.AddWithValue("@UOM", result[i].UOM);
                        dbCommand.Parameters.AddWithValue("@Cost", result[i].dblCost);
                        dbCommand.Parameters.AddWithValue("@SupplierPartNumber", result[i].SupplierPartNumber);
                        dbCommand.Parameters.AddWithValue("@Description", result[i].Description);
                        dbCommand.Parameters.AddWithValue("@PONumber", sPONumber);

                        dbCommand.ExecuteNonQuery();

                        Program.WriteToFile(string.Format("Item Number: {0}, Qty: {1}", result[i].ItemNumber, result[i].OrderQty));

                        // @@identity returns the last identity value created on this connection,
                        // here the line number of the row just inserted.
                        dbCommand.CommandText = "SELECT @@identity AS NewID FROM tblPOLineItem";
                        dbCommand.Parameters.Clear();
                        SqlDataReader dbreader = dbCommand.ExecuteReader();
                        dbreader.Read();
                        if (dbreader.HasRows)
                            lngPRKeyLineItem = Convert.ToInt32(dbreader["NewID"].ToString());

                        dbreader.Close();

                        // Adds one tax detail row per tax in the supplier's tax group that applies
                        // to the item's tax category; if no tax matches, no row is added.
                        sSQL = "INSERT INTO tblPOLineItemTaxDetail (lngTaxID, dblTaxRate, strTaxName, lngLineNumber, dblTax) " +
                            "SELECT TaxID, TaxRate, TaxCode, @LineNumber AS Expr1, (@Amount * TaxRate) as Expr2 FROM vuWebTaxDetailInfo " +
                            "WHERE (GroupID = @GroupID) AND (TaxCategory = @TaxCategory)";

                        dbCommand.CommandText = sSQL;
                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.AddWithValue("@LineNumber", lngPRKeyLineItem);
                        // For example, quantity 5 at cost 4 gives an amount of 20, and a TaxRate
                        // of 0.1 then stores 2 as that line's tax.
                        dbCommand.Parameters.AddWithValue("@Amount", result[i].OrderQty * result[i].dblCost);
                        dbCommand.Parameters.AddWithValue("@GroupID", supplier.Field<int>("TaxGroupID"));
                        dbCommand.Parameters.AddWithValue("@TaxCategory", result[i].TaxCategoryID);
                        dbCommand.ExecuteNonQuery();

                    } 

                    // Totals are recomputed from the stored lines: the subtotal is the sum of
                    // quantity times cost, and the tax is the sum of the detail rows joined by
                    // line number. With no tax rows, SQL SUM yields NULL for dblTax.
                    sSQL = "UPDATE tblPO SET dblSubTotal = (SELECT  SUM(dblQuantityOrdered * dblCost) AS Expr1 FROM tblPOLineItem WHERE (strPONumber = @PONumber)), " +
                        "dblTax = (SELECT SUM(tblPOLineItemTaxDetail.dblTax) AS Expr1 FROM tblPOLineItem INNER JOIN tblPOLineItemTaxDetail ON tblPOLineItem.lngLineNumber = tblPOLineItemTaxDetail.lngLineNumber " +
                        "WHERE tblPOLineItem.strPONumber = @PONumber) WHERE strPONumber = @PONumber";

                    dbCommand.CommandText = sSQL;
                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.AddWithValue("@PONumber", sPONumber);
                    dbCommand.ExecuteNonQuery();

                    Program.WriteToFile(string.Format("PO Number: {0} added successfully", sPONumber));
                    Console.WriteLine(string.Format("PO Number: {0} added successfully", sPONumber));

                }
                catch (Exception e)
                {

                    // An error for one supplier is logged and the loop goes on; a header or lines
                    // already inserted for it stay, since these statements run without a
                    // transaction.
                    Program.WriteToFile(string.Format("db.processPOs \r\n Error = {0}", e.ToString()));
                }

            }

            dbSupplier.Close();
        }

        /// <summary>
        /// Returns the stored next PO number and writes back its successor, in the form
        /// yyMMdd-NNNN. With today's date part D, a stored D-0007 returns D-0007 and stores D-0008;
        /// a value stored on an earlier day returns D-0001 and stores D-0002. Any error is logged
        /// and rethrown to the caller.
        /// </summary>
        public static string GetNewPurchaseOrderKey(SqlConnection dbConn)
        {
            //First get the next PO Number and generate the new number for the new PO Number.
            string key = null;
            string SaveKey = null;

            try
            {
                string sQuery = "";

                SqlCommand dbCommand = new SqlCommand("", dbConn);


                dbCommand.CommandText = "SELECT NextPONumber FROM tblPONextNumber";
                SqlDataReader dbreader = dbCommand.ExecuteReader();
                dbreader.Read();
                if (dbreader.HasRows)
                {
                    key = dbreader["NextPONumber"].ToString();
                }
                dbreader.Close();

                // A missing row leaves key null, and a value with no '-' leaves keyParts[1] out of
                // range. Either case ends in the catch, which logs and rethrows.
                string[] keyParts = key.Split('-');

                string sTempDate = keyParts[0];
                string sTempSeqNum = keyParts[1];

                int intSeqNum = -1;

                // A non-numeric sequence part leaves intSeqNum at 0, so on the same day the stored
                // successor becomes 0001.
                int.TryParse(sTempSeqNum, out intSeqNum);

                string sCurrDate = DateTime.Today.ToString("yyMMdd");

                if (sCurrDate != sTempDate)
                {
                    //this is the new date for the PO Numbers.  Save the previous one and reset the next number field.

                    key = string.Format("{0}-{1:D4}", sCurrDate, 1);
                    SaveKey = string.Format("{0}-{1:D4}", sCurrDate, 2);
                }
                else
                {
                    // D4 pads to at least four digits; after 9999 the stored number grows to five
                    // digits, such as 10000.
                    SaveKey = string.Format("{0}-{1:D4}", sTempDate, intSeqNum + 1);
                }

                // With no WHERE clause, this sets the value in every row of tblPONextNumber.
                sQuery = "UPDATE tblPONextNumber SET NextPONumber=@NextPONumber";

                dbCommand.CommandText = sQuery;
                dbCommand.Parameters.AddWithValue("@NextPONumber", SaveKey);
                dbCommand.ExecuteNonQuery();

                return key;

            }
            catch (Exception e)
            {
                Program.WriteToFile(string.Format("db.GetNewPurchaseOrderKey \r\n Error = {0}", e.ToString()));
                throw;
            }
        }

        /// <summary>
        /// Runs a query on its own connection and returns the first column of the first row as
        /// text, or an empty string when there is no row. A failure to open the connection happens
        /// before the try and is thrown as it is, while query errors are rethrown keeping only the
        /// message, prefixed with the method name.
        /// </summary>
        public static string getDataField(string sSQL, string ConnectionString)
        {

            string sResult = "";
            SqlConnection dbGeneral = new SqlConnection(ConnectionString);
            dbGeneral.Open();

            SqlCommand dbCommand = new SqlCommand();
            dbCommand.Connection = dbGeneral;

            try
            {



                dbCommand.CommandText = sSQL;

                SqlDataReader dbreader = dbCommand.ExecuteReader();
                dbreader.Read();
                if (dbreader.HasRows)
                {
                    sResult = dbreader.GetValue(0).ToString();
                }
                // Resources are disposed here on success, and the connection in the catch on error.
                dbreader.Close();  dbreader.Dispose();

                dbCommand.Dispose();
                dbGeneral.Dispose();

                return sResult;
            }
            catch (Exception e)
            {
                dbGeneral.Dispose();
                throw (new Exception(String.Format("db.getDataField(): {0}", e.Message)));
            }
        }
    }
}
