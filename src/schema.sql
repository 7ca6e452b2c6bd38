-- Tables and view that MS_ImportPO's SQL names, for the SQL Server stand-in's engine (SQLite).
CREATE TABLE tblOptions (strLogFilePath TEXT);
CREATE TABLE tblSuppliers (SupplierID TEXT, PaymentTerms TEXT, lngTaxGroupID INTEGER);
CREATE TABLE tblInventory (ItemNumber TEXT, SupplierID TEXT, lngTaxCategoryID INTEGER, SupplierPartNumber TEXT,
    UnitofMeasure TEXT, Cost REAL, Description TEXT);
CREATE TABLE tblPO (strPONumber TEXT, strSupplierID TEXT, strWarehouseID TEXT, dtmDate TEXT, strOrderedBy TEXT,
    strPaymentTerms TEXT, ysnTaxByLineItem INTEGER, dblSubTotal REAL, dblTax REAL);
CREATE TABLE tblPOLineItem (lngLineNumber INTEGER PRIMARY KEY AUTOINCREMENT, strPONumber TEXT, strItemNumber TEXT,
    dblQuantityOrdered REAL, strUnitofMeasure TEXT, dblCost REAL, strSupplierPartNumber TEXT,
    dblTotalQuantityOrdered REAL, strDescription TEXT, dblLandedCost REAL);
CREATE TABLE tblPOLineItemTaxDetail (lngLineNumber INTEGER, lngTaxID INTEGER, dblTaxRate REAL, strTaxName TEXT, dblTax REAL);
CREATE TABLE tblPONextNumber (NextPONumber TEXT);
-- Taxes, each for one tax category, and the tax groups that hold them.
CREATE TABLE tblTax (TaxID INTEGER, TaxCode TEXT, TaxRate REAL, TaxCategory INTEGER);
CREATE TABLE tblTaxGroupTax (GroupID INTEGER, TaxID INTEGER);
CREATE VIEW vuWebTaxDetailInfo AS
    SELECT tblTax.TaxID, TaxRate, TaxCode, GroupID, TaxCategory
    FROM tblTax INNER JOIN tblTaxGroupTax ON tblTax.TaxID = tblTaxGroupTax.TaxID;
