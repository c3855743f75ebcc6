-- Seed of the Sage 200 stand-in's "Demo Company": made when the data folder holds no company.
CREATE TABLE SLCustomerAccount (SLCustomerAccountID INTEGER PRIMARY KEY, CustomerAccountNumber TEXT COLLATE NOCASE, CustomerAccountName TEXT, CreditLimit NUMERIC);
INSERT INTO SLCustomerAccount VALUES (1, 'ABS001', 'ABS Garages Ltd', 5000), (2, 'BRO001', 'Bronson Furniture', 10000), (3, 'COM001', 'Compton Packaging', 2500);

CREATE TABLE PLSupplierAccount (PLSupplierAccountID INTEGER PRIMARY KEY, SupplierAccountNumber TEXT COLLATE NOCASE, SupplierAccountName TEXT);
INSERT INTO PLSupplierAccount VALUES (1, 'CON001', 'Concept Stationery Supplies'), (2, 'MAS001', 'Mason Timber Merchants'), (3, 'SUP001', 'Superior Office Supplies');

CREATE TABLE PLPendSupplierAccount (PLPendSupplierAccountID INTEGER PRIMARY KEY, SupplierAccountNumber TEXT COLLATE NOCASE, SupplierAccountName TEXT);
INSERT INTO PLPendSupplierAccount VALUES (1, 'NEW001', 'Newton Office Furniture');

CREATE TABLE NLNominalAccount (NLNominalAccountID INTEGER PRIMARY KEY, AccountNumber TEXT COLLATE NOCASE, AccountCostCentre TEXT COLLATE NOCASE, AccountDepartment TEXT COLLATE NOCASE, AccountName TEXT);
INSERT INTO NLNominalAccount VALUES (1, '4000', '', '', 'Sales - Products'), (2, '4000', 'NTH', 'SAL', 'Sales - Products North'), (3, '4010', '', '', 'Sales - Services'),
  (4, '5000', '', '', 'Purchases'), (5, '5000', 'STH', 'PUR', 'Purchases South'), (6, '7500', '', '', 'Office Stationery');

CREATE TABLE SYSTaxRate (SYSTaxRateID INTEGER PRIMARY KEY, Code INTEGER, Name TEXT, TaxRate NUMERIC);
INSERT INTO SYSTaxRate VALUES (1, 1, 'Standard', 20), (2, 2, 'Zero rated', 0), (3, 3, 'Exempt', 0), (4, 4, 'Reduced', 5);

CREATE TABLE Warehouse (WarehouseID INTEGER PRIMARY KEY, Name TEXT COLLATE NOCASE);
INSERT INTO Warehouse VALUES (1, 'Home'), (2, 'Warehouse 2');

CREATE TABLE StockItem (ItemID INTEGER PRIMARY KEY, Code TEXT COLLATE NOCASE, Name TEXT);
INSERT INTO StockItem VALUES (1, 'PAPER001', 'A4 Copier Paper'), (2, 'PEN001', 'Ballpoint Pens Blue'), (3, 'BOARD001', 'Whiteboard 1200mm');

CREATE TABLE POPOrderReturn (POPOrderReturnID INTEGER PRIMARY KEY, DocumentNo TEXT COLLATE NOCASE, PLSupplierAccountID INTEGER, DocumentDate DATETIME);
INSERT INTO POPOrderReturn VALUES (1, '0000000001', 1, '2026-11-02 00:00:00'), (2, '0000000002', 2, '2026-11-09 00:00:00'), (3, '0000000003', 1, '2026-11-16 00:00:00'),
  (4, '0000000004', 3, '2026-11-23 00:00:00');

-- LineType: 0 standard, 1 return, 2 part delivery, 3 part return. ConfirmationIntentType: 0 none, 1 query.
CREATE TABLE POPOrderReturnLine (POPOrderReturnLineID INTEGER PRIMARY KEY, POPOrderReturnID INTEGER, WarehouseID INTEGER, ItemCode TEXT COLLATE NOCASE, ItemDescription TEXT COLLATE NOCASE,
  SupplierPartRef TEXT COLLATE NOCASE, LineType INTEGER, ConfirmationIntentType INTEGER, UnitBuyingPrice NUMERIC, LineQuantity NUMERIC, ReceivedQuantity NUMERIC, InvoicedQuantity NUMERIC);
INSERT INTO POPOrderReturnLine VALUES
  (1, 1, 1, 'PAPER001', 'A4 Copier Paper', 'CS-A4-500', 0, 0, 3.50, 10, 0, 0),
  (2, 1, 1, 'PEN001', 'Ballpoint Pens Blue', 'CS-PEN-BLU', 0, 0, 1.20, 20, 0, 0),
  (3, 1, 2, NULL, 'Delivery charge', NULL, 0, 0, 15.00, 1, 0, 0),
  (4, 2, 2, 'BOARD001', 'Whiteboard 1200mm', 'MT-WB-1200', 0, 0, 85.00, 2, 0, 0),
  (5, 3, 1, 'PEN001', 'Ballpoint Pens Blue', 'CS-PEN-BLU', 2, 0, 1.20, 5, 0, 0),
  (6, 4, 1, 'PAPER001', 'A4 Copier Paper', 'SO-A4', 0, 0, 3.40, 5, 0, 0),
  (7, 4, 1, 'PAPER001', 'A4 Copier Paper', 'SO-A4', 0, 0, 3.40, 8, 0, 0);

CREATE TABLE POPGoodsReceived (POPGoodsReceivedID INTEGER PRIMARY KEY, GRNNo TEXT COLLATE NOCASE, SupplierGRNNo TEXT COLLATE NOCASE, POPOrderReturnLineID INTEGER,
  ReceiptDate DATETIME, Narrative TEXT, Quantity NUMERIC, InvoicedQuantity NUMERIC);

CREATE TABLE POPSetting (POPSettingID INTEGER PRIMARY KEY, MatchInvCredToOrdRetOnly BOOLEAN);
INSERT INTO POPSetting VALUES (1, 1);

CREATE TABLE SLPostedCustomerTran (SLPostedCustomerTranID INTEGER PRIMARY KEY, SLCustomerAccountID INTEGER, CustomerAccountNumber TEXT COLLATE NOCASE, InstrumentNo TEXT COLLATE NOCASE, SecondReferenceNo TEXT,
  InstrumentDate DATETIME, DueDate DATETIME, NetValue NUMERIC, TaxValue NUMERIC, DiscountDays INTEGER, DiscountPercent NUMERIC, DiscountValue NUMERIC, Queried TEXT);
CREATE TABLE SLPendingBatch (SLPendingBatchID INTEGER PRIMARY KEY, BatchTitle TEXT COLLATE NOCASE);
INSERT INTO SLPendingBatch VALUES (1, 'Demo Sales Batch');
CREATE TABLE SLPendingBatchItem (SLPendingBatchItemID INTEGER PRIMARY KEY, SLPendingBatchID INTEGER, SLCustomerAccountID INTEGER, CustomerAccountNumber TEXT COLLATE NOCASE, InstrumentNo TEXT COLLATE NOCASE, SecondReferenceNo TEXT,
  InstrumentDate DATETIME, DueDate DATETIME, NetValue NUMERIC, TaxValue NUMERIC, DiscountDays INTEGER, DiscountPercent NUMERIC, DiscountValue NUMERIC, Queried TEXT);
CREATE TABLE SLNominalAnalysis (SLNominalAnalysisID INTEGER PRIMARY KEY, PostedTranID INTEGER, BatchItemID INTEGER, AccountNumber TEXT, AccountCostCentre TEXT, AccountDepartment TEXT, Amount NUMERIC, Narrative TEXT);
CREATE TABLE SLTaxAnalysis (SLTaxAnalysisID INTEGER PRIMARY KEY, PostedTranID INTEGER, BatchItemID INTEGER, TaxCode INTEGER, Goods NUMERIC, DiscountAmount NUMERIC, TaxAmount NUMERIC);

CREATE TABLE PLPostedSupplierTran (PLPostedSupplierTranID INTEGER PRIMARY KEY, PLSupplierAccountID INTEGER, SupplierAccountNumber TEXT COLLATE NOCASE, InstrumentNo TEXT COLLATE NOCASE, SecondReferenceNo TEXT,
  InstrumentDate DATETIME, DueDate DATETIME, NetValue NUMERIC, TaxValue NUMERIC, DiscountDays INTEGER, DiscountPercent NUMERIC, DiscountValue NUMERIC, Queried TEXT, AuthorisationRequired BOOLEAN);
CREATE TABLE PLPendingBatch (PLPendingBatchID INTEGER PRIMARY KEY, BatchTitle TEXT COLLATE NOCASE);
INSERT INTO PLPendingBatch VALUES (1, 'Demo Purchase Batch');
CREATE TABLE PLPendingBatchItem (PLPendingBatchItemID INTEGER PRIMARY KEY, PLPendingBatchID INTEGER, PLSupplierAccountID INTEGER, SupplierAccountNumber TEXT COLLATE NOCASE, InstrumentNo TEXT COLLATE NOCASE, SecondReferenceNo TEXT,
  InstrumentDate DATETIME, DueDate DATETIME, NetValue NUMERIC, TaxValue NUMERIC, DiscountDays INTEGER, DiscountPercent NUMERIC, DiscountValue NUMERIC, Queried TEXT, AuthorisationRequired BOOLEAN);
CREATE TABLE PLNominalAnalysis (PLNominalAnalysisID INTEGER PRIMARY KEY, PostedTranID INTEGER, BatchItemID INTEGER, AccountNumber TEXT, AccountCostCentre TEXT, AccountDepartment TEXT, Amount NUMERIC, Narrative TEXT,
  JobNumber TEXT, JobHeaderCode TEXT);
CREATE TABLE PLTaxAnalysis (PLTaxAnalysisID INTEGER PRIMARY KEY, PostedTranID INTEGER, BatchItemID INTEGER, TaxCode INTEGER, Goods NUMERIC, DiscountAmount NUMERIC, TaxAmount NUMERIC);
