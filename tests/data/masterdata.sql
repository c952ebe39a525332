-- A company and a private customer, a supplier, ledger accounts 1 and 7 of base.sql.
INSERT INTO tdCountries VALUES ('DE','DE'),('AT','AT');
INSERT INTO tdUserLanguages VALUES ('D','1'),('E','EN');
INSERT INTO tdPaymentConditions VALUES (1,'10',30,2,10,0,0),(2,'ABC',14,3,7,1.5,14);
INSERT INTO tdAddresses (AddressID,Matchcode,AddrTitle,AddrContactTitle,Name1,Name2,Street,Street2,PostalCode,City,Country,POBox,POPostalCode,
  POCity,PhoneNr,FaxNr,EMail,Homepage,Language,IsPrivateAddress) VALUES
  (3,'BEISPIEL','Firma',NULL,'Beispiel KG','Vertrieb','Ringstr. 7','Hof 2','50667','Köln','DE','12 34','50668','Köln','0221 123','0221 124',
   'info@beispiel.de','www.beispiel.de','D',0),
  (4,'HUBER','Frau','Dr.','Huber','Anna','Seeweg 3',NULL,'6020','Innsbruck','AT',NULL,NULL,NULL,NULL,NULL,NULL,NULL,'E',-1),
  (5,'LAGER','Firma',NULL,'Beispiel KG Lager',NULL,'Lagerweg 9',NULL,'50829','Köln','DE',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,0),
  (6,'VERTRETER','Herr',NULL,'Max Vertreter',NULL,NULL,NULL,NULL,NULL,'DE',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,0);
INSERT INTO tdRepresentatives VALUES (1,6);
INSERT INTO tdCustomers (CustomerID,AddressID,CustomerNumber,EUVATNumber,TaxEUCountry,TaxNumber,CreditLimit,DefaultShipmentAddress,
  PaymentConditions,Representative) VALUES
  (2,3,'10002','DE 123456789','DE','214/5678/9012',5000.5,5,1,1),
  (3,4,'10003',NULL,'AT',NULL,0,0,0,0);
INSERT INTO tdContacts VALUES (1,3,'Frau Kontakt',0,0,-1),(2,3,'Herr Alt',-1,-1,-1);
INSERT INTO tdBankData VALUES (2,'Sparkasse Köln','37050198','1234567','DE','DE89370501980001234567','COLSDE33XXX',-1,'MANDAT-001'),
  (2,'Postbank','37010050','7654321',NULL,NULL,NULL,0,NULL);
INSERT INTO tdAddresses (AddressID,Matchcode,Name1,Street,PostalCode,City,Country,IsPrivateAddress) VALUES
  (7,'GROSS','Großhandel GmbH','Am Hafen 1','20457','Hamburg','DE',0);
INSERT INTO tdSuppliers (SupplierID,AddressID,SupplierNumber,ReferenceNumber,EUVATNumber,TaxEUCountry,PaymentConditions) VALUES
  (2,7,'70002','KD-998877',NULL,'DE',2);
INSERT INTO tdBankDataS VALUES (2,'Haspa','20050550','1000200',NULL,NULL,NULL,-1,NULL);
