/*
 * Holds the imported items and their suppliers in memory as two typed tables of one DataSet.
 * ItemsDataTable keeps a row per item with its order quantity, cost, tax category and supplier ID,
 * and SuppliersDataTable keeps each supplier's payment terms and tax group; the supplier ID is the
 * value the two tables share. Rows are made with NewItemsRow or NewSuppliersRow, filled, and then
 * added with AddItemsRow or AddSuppliersRow.
 */
using System;
using System.Data;

namespace MS_ImportPO
{
    /// <summary>
    /// Typed DataSet that gathers the report's items and their suppliers before the POs are written.
    /// </summary>
    class DataSetFilter : DataSet
    {
        public ItemsDataTable Items { get; } = new ItemsDataTable();
        public SuppliersDataTable Suppliers { get; } = new SuppliersDataTable();

        public DataSetFilter()
        {
            // Adding the tables here makes them part of this DataSet, so they can also be found in
            // Tables under the names "Items" and "Suppliers".
            Tables.Add(Items);
            Tables.Add(Suppliers);
        }

        public class ItemsDataTable : TypedTableBase<ItemsRow>
        {
            public ItemsDataTable()
            {
                TableName = "Items";
                foreach (string column in new[] { "ItemNumber", "Description", "UnitOfMeasure", "SupplierPartNumber", "SupplierID" })
                    Columns.Add(column, typeof(string));
                Columns.Add("OrderQty", typeof(double));
                Columns.Add("dblCost", typeof(double));
                Columns.Add("TaxCategoryID", typeof(int));
            }

            public ItemsRow NewItemsRow() => (ItemsRow)NewRow();

            public void AddItemsRow(ItemsRow row) => Rows.Add(row);

            protected override Type GetRowType() => typeof(ItemsRow);

            /// <summary>
            /// Overriding this makes NewRow build an ItemsRow, which is what lets NewItemsRow cast
            /// its result.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ItemsRow(builder);
        }

        public class ItemsRow : DataRow
        {
            internal ItemsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// A SupplierID that was never set holds DBNull, and this cast to string throws on it.
            /// </summary>
            public string SupplierID => (string)this["SupplierID"];
        }

        public class SuppliersDataTable : TypedTableBase<SuppliersRow>
        {
            public SuppliersDataTable()
            {
                TableName = "Suppliers";
                Columns.Add("SupplierID", typeof(string));
                Columns.Add("PaymentTerms", typeof(string));
                Columns.Add("TaxGroupID", typeof(int));
            }

            public SuppliersRow NewSuppliersRow() => (SuppliersRow)NewRow();

            public void AddSuppliersRow(SuppliersRow row) => Rows.Add(row);

            protected override Type GetRowType() => typeof(SuppliersRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SuppliersRow(builder);
        }

        public class SuppliersRow : DataRow
        {
            internal SuppliersRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
