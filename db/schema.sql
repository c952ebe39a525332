-- Tables the plug-in (src/) and the host stand-in (stubs/) read or write, in SQLite.
-- Booleans are -1 / 0, dates ISO text (yyyy-MM-dd), amounts numbers.

-- plug-in settings, queue, counters and stored output
CREATE TABLE tdTransferAccountingSettings (DivisionNr INTEGER, Setting TEXT, SettingValue TEXT);
CREATE TABLE tdTransferAccounting (TransferID INTEGER PRIMARY KEY, ItemType INTEGER, ItemID INTEGER, ExternalID TEXT);
CREATE TABLE tdTransferAccountingDatevNumbers (FiscalYear INTEGER, DiskNumber INTEGER, TransferNumber INTEGER);
CREATE TABLE tdTransferAccountingFileGroups (FileGroupID INTEGER PRIMARY KEY, DivisionNr INTEGER, CreationDate TEXT, CreationUser TEXT,
    FileGroupShortDesc TEXT, FileGroupDesc TEXT, ApplicationID INTEGER, BatchID INTEGER, DatevBatchID INTEGER);
CREATE TABLE tdTransferAccountingFiles (FileID INTEGER PRIMARY KEY, FileGroupID INTEGER, FileName TEXT, Binary INTEGER, FileContent TEXT);
CREATE TABLE tdDatevTransferBatches (BatchID INTEGER PRIMARY KEY, DivisionNr INTEGER, UserName TEXT, CreationDate TEXT);

-- host services
CREATE TABLE tdGeneralProperties (PropertyName TEXT, PropertyValue TEXT);
CREATE TABLE tdSettings (SettingName TEXT, SettingValue TEXT);
CREATE TABLE tdUsers (LoginName TEXT, UserDesc TEXT);
CREATE TABLE tsRecordIDs (TableName TEXT, LastID INTEGER);
CREATE TABLE tdPeriods (Period INTEGER, StartDate TEXT, EndDate TEXT);
CREATE TABLE tdCurrencyRates (CurrUnit TEXT, ValidFrom TEXT, Rate NUMERIC);
CREATE TABLE tdTaxKeys (TaxKey INTEGER, TaxRate NUMERIC);
CREATE TABLE tdTaxKeyTaxCodes (TaxKey INTEGER, ValidFrom TEXT, TaxCode INTEGER, TaxCodeInput INTEGER, TaxCodeLL INTEGER);
CREATE TABLE tdTaxKeyAccounts (TaxKey INTEGER, DivisionNr INTEGER, Sales INTEGER, DefaultAccount INTEGER, ClearingAccount INTEGER, AccountTemplate TEXT);
CREATE TABLE tdTaxEUCountries (CountryID TEXT);
CREATE TABLE tdTaxEUThresholds (EUCountry TEXT, TaxYear INTEGER, ThresholdExeeded INTEGER);
CREATE TABLE tdCountries (CountryID TEXT, ExternalID TEXT);
CREATE TABLE tdUserLanguages (LanguageID TEXT, ExternalID TEXT);
CREATE TABLE tdCostCenter (CostCenterID INTEGER PRIMARY KEY, CostCenterNumber TEXT);
CREATE TABLE tdCostObjectives (CostObjectiveID INTEGER PRIMARY KEY, CostObjectiveNumber TEXT);
CREATE TABLE tdProjects (ProjectID INTEGER PRIMARY KEY, ProjectNumber TEXT);
CREATE TABLE tdDocuments (DocumentID INTEGER PRIMARY KEY, DocumentType INTEGER, DocumentGroup TEXT);
CREATE TABLE tsDocumentReferenceTypes (TypeID INTEGER PRIMARY KEY, EntityName TEXT);
CREATE TABLE tdDocumentReferences (DocumentID INTEGER, TypeID INTEGER, ReferenceID INTEGER);

-- master data
CREATE TABLE tdImpersonalAccounts (AccountID INTEGER PRIMARY KEY, AccountNumber TEXT, AccountDesc TEXT, DatevAccount TEXT, DatevAutomatic INTEGER);
CREATE TABLE tdAddresses (AddressID INTEGER PRIMARY KEY, Matchcode TEXT, AddrTitle TEXT, AddrContactTitle TEXT, Name1 TEXT, Name2 TEXT,
    Street TEXT, Street2 TEXT, PostalCode TEXT, City TEXT, Country TEXT, POBox TEXT, POPostalCode TEXT, POCity TEXT,
    PhoneNr TEXT, FaxNr TEXT, EMail TEXT, Homepage TEXT, Language TEXT, IsPrivateAddress INTEGER);
CREATE TABLE tdCustomers (CustomerID INTEGER PRIMARY KEY, AddressID INTEGER, CustomerNumber TEXT, DatevAccount TEXT, EUVATNumber TEXT,
    TaxEUCountry TEXT, TaxNumber TEXT, CreditLimit NUMERIC, DefaultShipmentAddress INTEGER, PaymentConditions INTEGER, Representative INTEGER);
CREATE TABLE tdSuppliers (SupplierID INTEGER PRIMARY KEY, AddressID INTEGER, SupplierNumber TEXT, ReferenceNumber TEXT, DatevAccount TEXT,
    EUVATNumber TEXT, TaxEUCountry TEXT, TaxNumber TEXT, DefaultShipmentAddress INTEGER, PaymentConditions INTEGER);
CREATE TABLE tdContacts (ContactID INTEGER PRIMARY KEY, AddressID INTEGER, Matchcode TEXT, InActive INTEGER, UseForReminders INTEGER, MainContact INTEGER);
CREATE TABLE tdRepresentatives (RepresentativeID INTEGER PRIMARY KEY, AddressID INTEGER);
CREATE TABLE tdPaymentConditions (ConditionID INTEGER PRIMARY KEY, ExternalID TEXT, PaymentTarget INTEGER,
    CashDiscountPercent1 NUMERIC, CashDiscountDuration1 INTEGER, CashDiscountPercent2 NUMERIC, CashDiscountDuration2 INTEGER);
CREATE TABLE tdBankData (CustomerID INTEGER, Bank TEXT, BankNumber TEXT, BankAccountNumber TEXT, BankCountry TEXT, BankIBAN TEXT, BankBIC TEXT,
    DefaultBank INTEGER, SEPAMandat TEXT);
CREATE TABLE tdBankDataS (SupplierID INTEGER, Bank TEXT, BankNumber TEXT, BankAccountNumber TEXT, BankCountry TEXT, BankIBAN TEXT, BankBIC TEXT,
    DefaultBank INTEGER, SEPAMandat TEXT);

-- sales and purchase orders
CREATE TABLE tdSalesOrderTypes (OrderType INTEGER, Fincancials INTEGER, DirectPayment INTEGER);
CREATE TABLE tdSalesOrders (OrderID INTEGER PRIMARY KEY, OrderNumber TEXT, OrderType INTEGER, OrderDate TEXT, BookingDate TEXT, DeliveryDate TEXT,
    BookingPeriod INTEGER, DivisionNr INTEGER, CustomerID INTEGER, CustomerNumber TEXT, InvoiceTo INTEGER, Matchcode TEXT, Name1 TEXT, Name2 TEXT,
    CurrUnit TEXT, CurrRate NUMERIC, PriceType INTEGER, VATNumber TEXT, TaxEUCountry TEXT, OrderSumGross NUMERIC, CostCenter INTEGER,
    CostObjective INTEGER, RevenueCode TEXT, ProjectID INTEGER, PaymentRefInfo TEXT, ReferenceText TEXT, ReferenceOrderNumber TEXT,
    MainReferenceNumber TEXT, DATEVInvoice TEXT);
CREATE TABLE tdSalesOrderPos (OrderPosID INTEGER PRIMARY KEY, OrderID INTEGER, PosType INTEGER, TaxKey INTEGER, Turnover NUMERIC,
    SalesAccountID INTEGER, RevenueCode TEXT, CostCenter INTEGER, CostObjective INTEGER, DeliveryDate TEXT);
CREATE TABLE tdSalesOrderPayments (OrderID INTEGER, ValutaDate TEXT, PaymentTarget INTEGER, PaymentSum NUMERIC, PaymentCondition INTEGER, IsDefault INTEGER);
CREATE TABLE tdSalesOrderTaxes (OrderID INTEGER, TaxKey INTEGER, TaxBase NUMERIC, TaxValue NUMERIC);
CREATE TABLE tdPurchaseOrderTypes (OrderType INTEGER, Fincancials INTEGER);
CREATE TABLE tdPurchaseOrders (OrderID INTEGER PRIMARY KEY, OrderNumber TEXT, OrderType INTEGER, OrderDate TEXT, BookingDate TEXT, DeliveryDate TEXT,
    BookingPeriod INTEGER, DivisionNr INTEGER, SupplierID INTEGER, SupplierNumber TEXT, InvoiceFrom INTEGER, Matchcode TEXT, Name1 TEXT, Name2 TEXT,
    CurrUnit TEXT, CurrRate NUMERIC, PriceType INTEGER, VATNumber TEXT, TaxEUCountry TEXT, OrderSumGross NUMERIC, CostCenter INTEGER,
    CostObjective INTEGER, ExpenseCode TEXT, ProjectID INTEGER, ReferenceText TEXT, ReferenceOrderNumber TEXT, MainReferenceNumber TEXT, DATEVInvoice TEXT);
CREATE TABLE tdPurchaseOrderPos (OrderPosID INTEGER PRIMARY KEY, OrderID INTEGER, PosType INTEGER, TaxKey INTEGER, Turnover NUMERIC,
    PurchaseAccountID INTEGER, ExpenseCode TEXT, CostCenter INTEGER, CostObjective INTEGER, DeliveryDate TEXT);
CREATE TABLE tdPurchaseOrderPayments (OrderID INTEGER, ValutaDate TEXT, PaymentTarget INTEGER, PaymentSum NUMERIC, PaymentCondition INTEGER, IsDefault INTEGER);
CREATE TABLE tdPurchaseOrderTaxes (OrderID INTEGER, TaxKey INTEGER, TaxBase NUMERIC, TaxValue NUMERIC);

-- open items and their payments
CREATE TABLE tdOpenItemsDebtMain (OpenItemID INTEGER PRIMARY KEY, OpenItemNr TEXT, CustomerID INTEGER, DueDate TEXT, TaxKey INTEGER,
    BookingID INTEGER, BookingSource INTEGER, InitialSalesOrderID INTEGER);
CREATE TABLE tdOpenItemsDebtSub (OpenItemSubID INTEGER PRIMARY KEY, OpenItemID INTEGER, DocumentDate TEXT, AccountID INTEGER, Payed NUMERIC,
    CashDiscount NUMERIC, CurrUnitExternal TEXT, PayedExternal NUMERIC, PayedInternal NUMERIC, BookingID INTEGER, BookingSource INTEGER);
CREATE TABLE tdOpenItemsCredMain (OpenItemID INTEGER PRIMARY KEY, OpenItemNr TEXT, SupplierID INTEGER, DueDate TEXT, TaxKey INTEGER);
CREATE TABLE tdOpenItemsCredSub (OpenItemSubID INTEGER PRIMARY KEY, OpenItemID INTEGER, DocumentDate TEXT, AccountID INTEGER, Payed NUMERIC,
    CashDiscount NUMERIC, CurrUnitExternal TEXT, PayedExternal NUMERIC, PayedInternal NUMERIC);

-- accounting module: booking sessions and the journal
CREATE TABLE tdBookingSessions (SessionID INTEGER PRIMARY KEY, BookingPeriod INTEGER, DatevTransferFlag INTEGER);
CREATE TABLE tdBookingSessionPos (PosID INTEGER PRIMARY KEY, SessionID INTEGER, DatevBatchID INTEGER, DATEVInvoice TEXT, BookingDate TEXT,
    DocumentDate TEXT, BookingPeriod INTEGER, DocumentNumber TEXT, BookingText TEXT, TaxKey INTEGER, TaxType INTEGER, OpenItemType INTEGER,
    DebitAccount INTEGER, DebitAccountType INTEGER, CreditAccount INTEGER, CreditAccountType INTEGER, DebitSplit INTEGER, CreditSplit INTEGER,
    BookingSplitNet INTEGER, BookingAmount NUMERIC, BookingAmountInternal NUMERIC, CurrUnit TEXT, VATNumber TEXT, TaxEUCountry TEXT,
    ReferenceEntityID INTEGER, ReferenceRecordID INTEGER, SessionPosFlags INTEGER);
CREATE TABLE tdBookingSessionPosSplits (SessionPosID INTEGER, AccountID INTEGER, TaxKey INTEGER, BookingAmount NUMERIC, TaxAmount NUMERIC,
    BookingAmountInternal NUMERIC, TaxAmountInternal NUMERIC, SplitBookingText TEXT, CostCenter INTEGER, CostObjective INTEGER);
CREATE TABLE tdBookingSessionPosCostAcc (SessionPosID INTEGER, CostCenter INTEGER, CostObjective INTEGER, DebitAmount NUMERIC,
    DebitAmountInternal NUMERIC, CreditAmount NUMERIC, CreditAmountInternal NUMERIC);
CREATE TABLE tdBookingSessionPosOpenItems (SessionPosID INTEGER, OpenItemPosID INTEGER, OpenItemNumber TEXT, ValutaDate TEXT, PaymentTarget INTEGER,
    InvoicedAmount NUMERIC, InvoicedAmountInternal NUMERIC, PayedAmount NUMERIC, PayedAmountInternal NUMERIC, CashDiscount NUMERIC,
    CashDiscountInternal NUMERIC);
CREATE TABLE tdBookingJournalPos (SessionPosID INTEGER, JournalPosType INTEGER, OpenItemID INTEGER, DivisionNr INTEGER, BookingPeriod INTEGER,
    AccountID INTEGER, AccountType INTEGER, ContraAccountID INTEGER, ContraAccountType INTEGER, TaxKey INTEGER, TaxType INTEGER,
    DebitAmount NUMERIC, CreditAmount NUMERIC, DebitAmountInternal NUMERIC, CreditAmountInternal NUMERIC, BalanceCarryInternal NUMERIC);
