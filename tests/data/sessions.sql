-- Two booking sessions in March 2026: an invoice, a credit split, two cost accounts, a payment with
-- open items and cash-discount journal rows, exchange difference, write-off and down-payment rows.
INSERT INTO tdTransferAccountingSettings VALUES (1,'TransferCostData','-1'),(1,'CurrWinLossBookings','-1'),(1,'ChargeOffBookings','-1'),
  (1,'DownPaymentDetailBookings','-1');
INSERT INTO tdCostCenter VALUES (1,'KST100'),(2,'KST200');
INSERT INTO tdBookingSessions VALUES (1,2026003,0),(2,2026003,0);
INSERT INTO tdBookingSessionPos (PosID,SessionID,BookingDate,DocumentDate,BookingPeriod,DocumentNumber,BookingText,TaxKey,TaxType,OpenItemType,
  DebitAccount,DebitAccountType,CreditAccount,CreditAccountType,DebitSplit,CreditSplit,BookingSplitNet,BookingAmount,BookingAmountInternal,CurrUnit) VALUES
  (1,1,'2026-03-05','2026-03-05',2026003,'RE-100','Rechnung 100',3,1,1,1,2,1,1,0,0,0,119,119,'EUR'),
  (2,1,'2026-03-06','2026-03-06',2026003,'RE-101','Rechnung 101',3,1,1,1,2,0,1,0,-1,-1,178.5,178.5,'EUR'),
  (3,1,'2026-03-07','2026-03-07',2026003,'ER-55','Eingangsrechnung 55',9,2,1,7,1,1,3,0,0,0,119,119,'EUR'),
  (4,2,'2026-03-20','2026-03-20',2026003,'ZE-7','Zahlung Muster',0,0,2,4,1,1,2,0,0,0,166.62,166.62,'EUR'),
  (5,2,'2026-03-21','2026-03-21',2026003,'ZE-8','Ausgleich Muster',0,0,0,4,1,1,2,0,0,0,10,10,'EUR');
INSERT INTO tdBookingSessionPosOpenItems (SessionPosID,OpenItemPosID,OpenItemNumber,ValutaDate,PaymentTarget,InvoicedAmountInternal,
  PayedAmountInternal,CashDiscountInternal) VALUES
  (1,1,'RE-100','2026-03-05',30,119,0,0),(4,11,'RE-100','2026-03-05',30,119,116.62,2.38),(4,12,'RE-101','2026-03-06',30,178.5,50,0);
INSERT INTO tdBookingSessionPosSplits (SessionPosID,AccountID,TaxKey,BookingAmountInternal,TaxAmountInternal,SplitBookingText) VALUES
  (2,1,3,100,19,'Ware'),(2,2,3,50,9.5,NULL);
INSERT INTO tdBookingSessionPosCostAcc (SessionPosID,CostCenter,CostObjective,DebitAmountInternal,CreditAmountInternal) VALUES
  (3,1,0,60,0),(3,2,0,40,0);
INSERT INTO tdBookingJournalPos (SessionPosID,JournalPosType,OpenItemID,AccountID,AccountType,ContraAccountID,ContraAccountType,TaxKey,TaxType,
  DebitAmountInternal,CreditAmountInternal) VALUES
  (4,4,11,1,1,1,2,3,1,2.38,0),
  (5,5,NULL,4,1,2,1,0,0,1.5,0),
  (5,6,NULL,7,1,1,2,3,1,5,0),
  (5,9,NULL,5,1,3,1,0,0,-20,0);
