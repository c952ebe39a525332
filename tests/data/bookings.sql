-- Two invoices, a credit note, a purchase invoice, a received and an outgoing payment, queued.
INSERT INTO tdTransferAccountingSettings VALUES (1,'BookingTextSales','$1 $2'),(1,'CreateSplittingBookings','-1'),
  (1,'SplitBookingsClearingAccount','5'),(1,'NegativeReverseTag','-1');
INSERT INTO tdSalesOrderTypes VALUES (1,0,0),(2,1,0);
INSERT INTO tdPurchaseOrderTypes VALUES (1,0);
INSERT INTO tdSalesOrders (OrderID,OrderNumber,OrderType,OrderDate,BookingDate,DeliveryDate,BookingPeriod,DivisionNr,CustomerID,CustomerNumber,
  CurrUnit,PriceType,OrderSumGross) VALUES
  (1,'RE-2026-001',1,'2026-03-02','2026-03-05','2026-03-04',2026003,1,1,'10001','EUR',0,238),
  (2,'GS-2026-001',2,'2026-03-10','2026-03-10','2026-03-10',2026003,1,1,'10001','EUR',0,59.5);
INSERT INTO tdSalesOrderPos (OrderPosID,OrderID,PosType,TaxKey,Turnover,SalesAccountID) VALUES (1,1,1,3,100,1),(2,1,1,3,100,2),(3,2,1,3,50,1);
INSERT INTO tdSalesOrderTaxes VALUES (1,3,200,38),(2,3,50,9.5);
INSERT INTO tdSalesOrderPayments VALUES (1,'2026-03-05',14,119,0,-1),(1,'2026-04-05',0,119,0,0);
INSERT INTO tdPurchaseOrders (OrderID,OrderNumber,OrderType,OrderDate,BookingDate,DeliveryDate,BookingPeriod,DivisionNr,SupplierID,SupplierNumber,
  CurrUnit,PriceType,OrderSumGross,ReferenceOrderNumber) VALUES
  (1,'ER-2026-001',1,'2026-03-03','2026-03-06','2026-03-03',2026003,1,1,'70001','EUR',0,238,'LR 4711');
INSERT INTO tdPurchaseOrderPos (OrderPosID,OrderID,PosType,TaxKey,Turnover,PurchaseAccountID) VALUES (1,1,1,9,200,6);
INSERT INTO tdPurchaseOrderTaxes VALUES (1,9,200,38);
INSERT INTO tdOpenItemsDebtMain (OpenItemID,OpenItemNr,CustomerID,DueDate,TaxKey) VALUES (1,'RE-2026-001',1,'2026-03-19',0);
INSERT INTO tdOpenItemsDebtSub (OpenItemSubID,OpenItemID,DocumentDate,AccountID,Payed,CashDiscount,CurrUnitExternal) VALUES (1,1,'2026-03-20',4,119,0,'EUR');
INSERT INTO tdOpenItemsCredMain (OpenItemID,OpenItemNr,SupplierID,DueDate,TaxKey) VALUES (1,'LR4711',1,'2026-03-31',0);
INSERT INTO tdOpenItemsCredSub (OpenItemSubID,OpenItemID,DocumentDate,AccountID,Payed,CashDiscount,CurrUnitExternal) VALUES (1,1,'2026-03-25',4,233.24,4.76,'EUR');
INSERT INTO tdTransferAccounting (TransferID,ItemType,ItemID) VALUES (1,1,1),(2,1,2),(3,2,1),(4,5,1),(5,6,1);
