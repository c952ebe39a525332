-- Division 1 with accounts, tax keys and periods of 2026 (DATEV account length 5).
INSERT INTO tdTransferAccountingSettings VALUES (1,'DFVNR','AB'),(1,'AdvisorNr','1234567'),(1,'ClientNumber','12345'),
  (1,'AccountNumberLength','5'),(1,'AccountNumberTransform','0');
INSERT INTO tdUsers VALUES ('dtv','Dora Datev');
INSERT INTO tdPeriods VALUES (2026001,'2026-01-01','2026-01-31'),(2026002,'2026-02-01','2026-02-28'),(2026003,'2026-03-01','2026-03-31'),
  (2026004,'2026-04-01','2026-04-30');
INSERT INTO tdTaxKeys VALUES (0,0),(3,19),(9,19);
INSERT INTO tdTaxKeyTaxCodes VALUES (0,'2000-01-01',0,0,0),(3,'2000-01-01',3,3,0),(9,'2000-01-01',9,9,0);
INSERT INTO tdImpersonalAccounts VALUES (1,'8400','Erlöse 19 %',NULL,0),(2,'8401','Erlöse Dienstleistung',NULL,0),
  (3,'1360','Geldtransit',NULL,0),(4,'1200','Bank',NULL,0),(5,'1590','Durchlaufende Posten',NULL,0),(6,'3400','Wareneingang 19 %',NULL,0),
  (7,'4980','Sonstiger Aufwand','4985',0);
INSERT INTO tdTaxKeyAccounts VALUES (3,1,-1,1,3,NULL),(9,1,0,6,3,NULL);
INSERT INTO tdAddresses (AddressID,Matchcode,Name1,Street,PostalCode,City,Country,IsPrivateAddress) VALUES
  (1,'MUSTER','Muster GmbH','Hauptstr. 1','10115','Berlin','DE',0),(2,'LIEFER','Lieferant AG','Industrieweg 5','80331','München','DE',0);
INSERT INTO tdCustomers (CustomerID,AddressID,CustomerNumber) VALUES (1,1,'10001');
INSERT INTO tdSuppliers (SupplierID,AddressID,SupplierNumber) VALUES (1,2,'70001');
