-- Journal rows of accounts 1 (8400) and 4 (1200) in February and March 2026, carried-forward values in January.
INSERT INTO tdBookingJournalPos (DivisionNr,BookingPeriod,AccountID,AccountType,DebitAmountInternal,CreditAmountInternal,BalanceCarryInternal) VALUES
  (1,2026001,1,1,0,0,-300),(1,2026001,4,1,0,0,1000),
  (1,2026002,1,1,0,500,0),(1,2026003,1,1,20,250.5,0),
  (1,2026002,4,1,400,0,0),(1,2026003,4,1,0,150,0),
  (2,2026003,4,1,999,0,0);
